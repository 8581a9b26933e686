/*
 * Gives each test the same game state on entry and exit: the repository's ifruit_globals.ini
 * served, no cache, an empty native call log and answer table, version 1.70 reported and a default
 * player model. Teardown also ends any call and empties the contact pool, and the helpers read and
 * write globals and check the call log.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GTA;
using GTA.Native;
using Xunit;

// appContacts and the stand-in are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iFruitJailbreak.Tests {
    /// <summary>
    /// Plays the game's part on the stand-in: the game reports version 1.70 and the indices download
    /// from the repository's ifruit_globals.ini. After each test the contacts and call it left go.
    /// </summary>
    public abstract class GameTest : IDisposable {
        internal const ulong GetOnlineVersion = 0xFCA9373EF340AC0A;
        internal const ulong PlaySoundFrontend = 0x67C540AA08E4A6F5;
        internal static readonly string Cache = Path.Combine(AppContext.BaseDirectory, "ifruit_globals");
        private static readonly string RepositoryIni = FindRepositoryIni();

        protected GameTest() => PlayGame();

        public void Dispose() {
            // Restores the repository file and version before touching GtaMemory, since a test may
            // have served another file or none, and GtaMemory may load its indices for the first
            // time right here.
            PlayGame();
            appContacts.EndCall();
            // Counts down from the pool's top to slot 162 inclusive.
            for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) appContacts.RemoveContact(slot);
            appContacts.SweepStalePoolSlots();
        }

        private static string FindRepositoryIni() {
            string repository = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repository, "ifruit_globals.ini"))) repository = Path.GetDirectoryName(repository);
            return Path.Combine(repository, "ifruit_globals.ini");
        }

        private static void PlayGame() {
            Serve(RepositoryIni);
            File.Delete(Cache);
            Function.Results.Clear();
            Function.Results[(Hash)GetOnlineVersion] = "1.70";
            Function.Calls.Clear();
            Game.Player.Character.Model = default;
        }

        internal static void Serve(string path) => Environment.SetEnvironmentVariable("IFRUIT_GLOBALS_URL", new Uri(path).AbsoluteUri);

        internal static int Read(int global) => GlobalVariable.Get(global).Read<int>();
        internal static void Write(int global, int value) => GlobalVariable.Get(global).Write(value);
        internal static string Text(int global) => Marshal.PtrToStringAnsi(GlobalVariable.Get(global).MemoryAddress);

        /// <summary>
        /// Arguments compare with object.Equals, so their types must match too: a boxed int 0 never
        /// equals a boxed long 0.
        /// </summary>
        internal static bool Called(ulong hash, params object[] arguments) =>
            Function.Calls.Any(call => (ulong)call.Hash == hash && call.Arguments.SequenceEqual(arguments));
    }
}
