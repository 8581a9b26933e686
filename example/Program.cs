// Example: what a script that uses the library does (add contacts, take over a call to one, remove
// it), while also playing the game's part on the stand-in in stubs/, since the game can't run here.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GTA;
using GTA.Native;
using iFruitJailbreak;

// 1. The game reports its version; the indices for it load through GlobalsDatabase from the
//    repository's ifruit_globals.ini, as they would from the download in the game.
string repository = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(repository, "ifruit_globals.ini"))) repository = Path.GetDirectoryName(repository);
Environment.SetEnvironmentVariable("IFRUIT_GLOBALS_URL", new Uri(Path.Combine(repository, "ifruit_globals.ini")).AbsoluteUri);
Function.Results[(Hash)0xFCA9373EF340AC0A] = "1.70"; // GET_ONLINE_VERSION
// Without last run's cache every run reads the repository's file.
string cache = Path.Combine(AppContext.BaseDirectory, "ifruit_globals");
File.Delete(cache);
Console.WriteLine("1. Game version 1.70: phone state global " + GtaMemory.PhoneStateGlobal + ", contact pool 162.." + GtaMemory.ContactSlotPoolTop + ", cache written: " + File.Exists(cache));

// 2. Two contacts, then one without a name.
Console.WriteLine("2. AddContact");
int lester = appContacts.AddContact("Lester");
int mechanic = appContacts.AddContact("Mechanic", "CHAR_MECHANIC", sortKey: 10);
PrintSlot(lester);
PrintSlot(mechanic);
try {
    appContacts.AddContact("");
} catch (ArgumentException e) {
    Console.WriteLine("   AddContact(\"\"): " + e.Message);
}

// 3. The Contacts list opens with our contacts in its first two rows.
Console.WriteLine("3. Contacts list opens at " + (Game.GameTime + 50) + " ms");
Write(GtaMemory.PhoneScaleformHandleGlobal, 1);
Function.Results[(Hash)0x2C83A9DA6BFFC4F9] = 1; // one thread runs appcontacts
Write(GtaMemory.ContactListRow(0), mechanic);
Write(GtaMemory.ContactListRow(1), lester);
Write(GtaMemory.PhoneStateGlobal, 7);
for (int frame = 0; frame < 4; frame++) Frame(50);

// 4. The player dials Lester.
Console.WriteLine("4. Dialing Lester, DialingTimeMs " + appContacts.DialingTimeMs);
Write(GtaMemory.ContactInvolvedInCallGlobal, lester);
Write(GtaMemory.PhoneStateGlobal, 10);
for (int frame = 0; frame < 10; frame++) {
    Frame(frame == 0 ? 0 : 500);
    Console.WriteLine($"   {Game.GameTime,5} ms  phone state {Read(GtaMemory.PhoneStateGlobal)}, IsDialing {appContacts.IsDialing(lester)}, IsInCall {appContacts.IsInCall(lester)}, JustConnected {appContacts.JustConnected(lester)}");
}
appContacts.EndCall();
Console.WriteLine("   EndCall: phone state " + Read(GtaMemory.PhoneStateGlobal) + ", IsInCall " + appContacts.IsInCall(lester));

// 5. The mechanic is removed; a slot that an earlier session left with a name is swept as well.
Console.WriteLine("5. RemoveContact(" + mechanic + "), SweepStalePoolSlots");
GlobalVariable.Get(GtaMemory.CharSheetField(170, 3)).WriteString("Old friend", 16);
appContacts.RemoveContact(mechanic);
appContacts.SweepStalePoolSlots();
PrintSlot(lester);
PrintSlot(mechanic);
PrintSlot(170);

static int Read(int global) => GlobalVariable.Get(global).Read<int>();
static void Write(int global, int value) => GlobalVariable.Get(global).Write(value);
static string Text(int global) => Marshal.PtrToStringAnsi(GlobalVariable.Get(global).MemoryAddress);

static void PrintSlot(int slot) {
    string owners = string.Join(",", Enumerable.Range(0, 5).Select(owner => Read(GtaMemory.CharSheetField(slot, 12) + 1 + owner)));
    Console.WriteLine($"   slot {slot}: name '{Text(GtaMemory.CharSheetField(slot, 3))}', picture '{Text(GtaMemory.CharSheetField(slot, 7))}', sort key {Read(GtaMemory.CharSheetField(slot, 1))}, listed for owners 0-4: {owners}");
}

// Runs one frame of the script and prints what it drew and played.
static void Frame(int elapsedMs) {
    Game.GameTime += elapsedMs;
    Function.Calls.Clear();
    appContacts.Update();
    string line = "";
    foreach (var (hash, args) in Function.Calls) {
        switch ((ulong)hash) {
            case 0xF6E48914C7A8694E: line = args[1].ToString(); break; // BEGIN_SCALEFORM_MOVIE_METHOD
            case 0xC3D0841A0CC546A6:                                     // SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT
            case 0x80338406F3475E55: line += " " + args[0]; break;     // BEGIN_TEXT_COMMAND_SCALEFORM_STRING
            case 0x6C188BE134E074AA: line += "(" + args[0] + ")"; break; // ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME
            case 0xC6796A8FFA375E53: Console.WriteLine($"   {Game.GameTime,5} ms  drawn: {line}"); break; // END_SCALEFORM_MOVIE_METHOD
            case 0x67C540AA08E4A6F5: Console.WriteLine($"   {Game.GameTime,5} ms  sound: {args[1]} from {args[2]}"); break; // PLAY_SOUND_FRONTEND
        }
    }
}
