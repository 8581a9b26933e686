// Stand-in for the game's script host (ScriptHookVDotNet): GTA V can't run here. Only the members
// that the library calls, plus the settings through which whoever plays the game's part sets game
// time, the player's model and the text table.
using System.Collections.Generic;

namespace GTA {
    public static class Game {
        public static int GameTime { get; set; }

        public static Player Player { get; } = new Player();

        // Labels and their texts; filled by the caller, as the game's text files would be.
        public static Dictionary<string, string> LocalizedStrings { get; } = new Dictionary<string, string>();

        public static string GetLocalizedString(string label) => LocalizedStrings.TryGetValue(label, out string text) ? text : null;

        // The game hashes names with Jenkins' one-at-a-time hash over the lower-cased name.
        public static int GenerateHash(string input) {
            uint hash = 0;
            foreach (char c in input.ToLowerInvariant()) {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }
    }

    public sealed class Player {
        public Ped Character { get; } = new Ped();
    }

    public sealed class Ped {
        public Model Model { get; set; }
    }

    public struct Model {
        public Model(int hash) { Hash = hash; }
        public int Hash { get; }
    }
}
