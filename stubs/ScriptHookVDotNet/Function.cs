// Stand-in for the game's script host (ScriptHookVDotNet): native calls are recorded in order
// instead of reaching the game, and a native answers what whoever plays the game set for it.
using System.Collections.Generic;

namespace GTA.Native {
    public enum Hash : ulong { }

    public static class Function {
        public static List<(Hash Hash, object[] Arguments)> Calls { get; } = new List<(Hash Hash, object[] Arguments)>();

        public static Dictionary<Hash, object> Results { get; } = new Dictionary<Hash, object>();

        public static void Call(Hash hash, params object[] arguments) => Calls.Add((hash, arguments));

        public static T Call<T>(Hash hash, params object[] arguments) {
            Call(hash, arguments);
            return Results.TryGetValue(hash, out object result) ? (T)result : default(T);
        }
    }
}
