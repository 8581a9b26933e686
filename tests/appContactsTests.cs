/*
 * Drives appContacts through script globals and recorded native calls, with one Update per
 * simulated frame and Game.GameTime advanced by hand between them. Tests read char-sheet fields by
 * index: 1 is the sort key, 3 the name, 7 the picture, and 12 and 24 start per-owner arrays.
 * Globals outlive a test, so values planted outside the library's own slots are cleared at the
 * end.
 */
using System;
using System.Linq;
using GTA;
using GTA.Native;
using Xunit;

namespace iFruitJailbreak.Tests {
    public class appContactsTests : GameTest {
        private const ulong BeginScaleformMovieMethod = 0xF6E48914C7A8694E;
        private const ulong AddTextComponentSubstringPlayerName = 0x6C188BE134E074AA;
        private const ulong StopSound = 0xA3B0C41BA5CC0BB5;
        private const ulong HasSoundFinished = 0xFCBDCE714A7C88E5;
        private const ulong NumberOfThreadsRunningScript = 0x2C83A9DA6BFFC4F9;

        private static int Field(int slot, int field) => GtaMemory.CharSheetField(slot, field);
        /// <summary>
        /// Skips the array's size entry: owner 2 of array 12 reads CharSheetField(slot, 12) + 3.
        /// </summary>
        private static int Presence(int slot, int array, int owner) => Read(Field(slot, array) + 1 + owner);

        // The player dials the slot: the phone reports state 10 with the slot as the contact involved.
        private static void Dial(int slot) {
            Write(GtaMemory.ContactInvolvedInCallGlobal, slot);
            Write(GtaMemory.PhoneStateGlobal, 10);
            // Update then takes the call over, which the tests see as phone state 9.
            appContacts.Update();
        }

        private static void Connect() {
            // Advancing by exactly DialingTimeMs is enough, as the boundary test below shows.
            Game.GameTime += appContacts.DialingTimeMs;
            appContacts.Update();
        }

        [Fact]
        public void AddContact_WritesTheSlotForAllOwners() {
            int slot = appContacts.AddContact("Lester", "CHAR_LESTER", sortKey: 12);

            Assert.Equal("Lester", Text(Field(slot, 3)));
            Assert.Equal("CHAR_LESTER", Text(Field(slot, 7)));
            Assert.Equal(12, Read(Field(slot, 1)));
            // Field 2 gets this fixed value, and the sweep test plants the same value to mark a
            // slot from an earlier session.
            Assert.Equal(1766224386, Read(Field(slot, 2)));
            Assert.All(Enumerable.Range(0, 5), owner => {
                Assert.Equal(1, Presence(slot, 12, owner));
                Assert.Equal(1, Presence(slot, 24, owner));
            });
        }

        [Fact]
        public void AddContact_ChecksItsInputAndSortKey() {
            Assert.Throws<ArgumentException>(() => appContacts.AddContact(""));
            Assert.Throws<ArgumentException>(() => appContacts.AddContact("Lester", new string('x', 32)));
            // Out-of-range keys are not refused: a negative key falls back to DefaultSortKey, and
            // 7000 clamps to 4999.
            Assert.Equal(appContacts.DefaultSortKey, Read(Field(appContacts.AddContact("Lester", sortKey: -5), 1)));
            Assert.Equal(4999, Read(Field(appContacts.AddContact("Lamar", sortKey: 7000), 1)));

            Write(GtaMemory.PhoneOwnerIndex, 2);
            // With allOwners false, only the owner in PhoneOwnerIndex, here 2, gets the slot
            // listed.
            int ownerOnly = appContacts.AddContact("Tonya", allOwners: false);
            Assert.Equal(new[] { 0, 0, 1, 0, 0 }, Enumerable.Range(0, 5).Select(owner => Presence(ownerOnly, 12, owner)));
        }

        [Fact]
        public void AddContact_FillsEveryFreeSlotButTheGamesOwnThenThrows() {
            // The pool runs from 162 to ContactSlotPoolTop inclusive, hence top - 161 slots.
            int[] pool = Enumerable.Range(162, GtaMemory.ContactSlotPoolTop - 161).ToArray();
            int reserved = pool.First(GtaMemory.IsReservedSlot);
            // Naming a reserved slot checks that neither filling the pool nor the sweep touches
            // it.
            GlobalVariable.Get(Field(reserved, 3)).WriteString("Game's own", 16);

            int[] slots = pool.Where(slot => !GtaMemory.IsReservedSlot(slot)).Select(slot => appContacts.AddContact("Contact " + slot)).ToArray();
            // With every non-reserved slot taken, the next add throws instead of reusing one.
            Assert.Throws<InvalidOperationException>(() => appContacts.AddContact("One too many"));
            appContacts.SweepStalePoolSlots();

            Assert.Equal(slots.Length, slots.Distinct().Count());
            Assert.Equal("Game's own", Text(Field(reserved, 3)));
            // Reserved slots are not the library's to remove, so the test clears the name itself
            // for later tests.
            GlobalVariable.Get(Field(reserved, 3)).WriteString("", 16);
        }

        [Fact]
        public void RemoveContact_ClearsOurSlotOnly() {
            int slot = appContacts.AddContact("Lester");
            int notOurs = slot - 1;
            GlobalVariable.Get(Field(notOurs, 3)).WriteString("Someone", 16);

            appContacts.RemoveContact(slot);
            appContacts.RemoveContact(notOurs);

            Assert.Equal("", Text(Field(slot, 3)));
            Assert.Equal(0, Read(Field(slot, 2)));
            Assert.Equal(0, Presence(slot, 12, 0));
            Assert.Equal("Someone", Text(Field(notOurs, 3)));
            // No longer tracked: a call to it is left to the game.
            Dial(slot);
            // Without the takeover the phone stays in state 10 instead of moving to 9.
            Assert.Equal(10, Read(GtaMemory.PhoneStateGlobal));
        }

        [Fact]
        public void Update_TakesOverACallAndConnectsAfterDialingTime() {
            int slot = appContacts.AddContact("Lester");

            Dial(slot);
            Assert.Equal(9, Read(GtaMemory.PhoneStateGlobal));
            Assert.True(appContacts.IsDialing(slot));

            // One millisecond short of DialingTimeMs is still dialing; reaching it exactly
            // connects.
            Game.GameTime += appContacts.DialingTimeMs - 1;
            appContacts.Update();
            Assert.True(appContacts.IsDialing(slot));

            Game.GameTime += 1;
            appContacts.Update();
            Assert.True(appContacts.IsInCall(slot));
            Assert.True(appContacts.JustConnected(slot));
            Assert.False(appContacts.JustConnected(slot));
        }

        /// <summary>
        /// The takeover ends either way: while dialing, a move to 8 ends at phone state 3, while a
        /// connected call moved to 2 stays at 2.
        /// </summary>
        [Theory]
        [InlineData(false, 8, 3)]
        [InlineData(true, 2, 2)]
        public void Update_EndsTheTakeoverWhenTheCallLeavesState9(bool connected, int leftFor, int phoneStateAfter) {
            int slot = appContacts.AddContact("Lester");
            Dial(slot);
            if (connected) Connect();

            Write(GtaMemory.PhoneStateGlobal, leftFor);
            appContacts.Update();

            Assert.Equal(phoneStateAfter, Read(GtaMemory.PhoneStateGlobal));
            Assert.False(appContacts.IsDialing(slot));
            Assert.False(appContacts.IsInCall(slot));
        }

        [Fact]
        public void Dialing_RingsWithThePlayersSoundSet() {
            Game.Player.Character.Model = new Model(unchecked((int)0x9B810FA2)); // Trevor
            int slot = appContacts.AddContact("Lester");

            Dial(slot);
            // The ring uses the sound set that matches the player's model.
            Assert.True(Called(PlaySoundFrontend, 0, "Dial_and_Remote_Ring", "Phone_SoundSet_Trevor", true));

            // Once the first sound reports finished, the next Update plays Remote_Ring in its
            // place.
            Function.Results[(Hash)HasSoundFinished] = true;
            appContacts.Update();
            Assert.True(Called(PlaySoundFrontend, 0, "Remote_Ring", "Phone_SoundSet_Trevor", true));
        }

        [Fact]
        public void RemoveContact_DuringACallStopsTheRingAndLeavesThePhoneState() {
            int slot = appContacts.AddContact("Lester");
            Dial(slot);

            appContacts.RemoveContact(slot);

            Assert.True(Called(StopSound, 0));
            Assert.False(appContacts.IsDialing(slot));
            // RemoveContact stops the ring and drops tracking but writes no phone state, so the
            // state stays at 9.
            Assert.Equal(9, Read(GtaMemory.PhoneStateGlobal));
        }

        [Fact]
        public void EndCall_HangsUp() {
            int slot = appContacts.AddContact("Lester");
            // Zeroing the conversation status first ensures that the 6 asserted below comes from
            // EndCall.
            Write(GtaMemory.ConversationStatusGlobal, 0);
            Dial(slot);
            Connect();

            appContacts.EndCall();

            Assert.Equal(3, Read(GtaMemory.PhoneStateGlobal));
            Assert.Equal(6, Read(GtaMemory.ConversationStatusGlobal));
            Assert.False(appContacts.IsInCall(slot));
        }

        [Fact]
        public void Update_PaintsOurRow150MsAfterTheContactsListOpens() {
            int slot = appContacts.AddContact("Lester");
            Write(GtaMemory.PhoneScaleformHandleGlobal, 5);
            Write(GtaMemory.ContactListRow(3), slot);
            // With NumberOfThreadsRunningScript answering 1 and phone state 7, Update treats the
            // Contacts list as open.
            Function.Results[(Hash)NumberOfThreadsRunningScript] = 1;
            Write(GtaMemory.PhoneStateGlobal, 7);

            // The first Update notes when the list opened; repainting waits 150 ms from then, and
            // 149 is not enough.
            appContacts.Update();
            Game.GameTime += 149;
            appContacts.Update();
            Assert.False(Called(BeginScaleformMovieMethod, 5, "SET_DATA_SLOT"));

            Game.GameTime += 1;
            appContacts.Update();
            Assert.True(Called(BeginScaleformMovieMethod, 5, "SET_DATA_SLOT"));
            Assert.True(Called(AddTextComponentSubstringPlayerName, "Lester"));
            // Row 3 is cleared so that later tests do not see the slot listed.
            Write(GtaMemory.ContactListRow(3), 0);
        }

        [Fact]
        public void SweepStalePoolSlots_ClearsAnEarlierSessionsSlotAndDeadNames() {
            // Field 2 carries the value AddContact writes to every contact, so the top slot passes
            // for one an earlier session added.
            int top = GtaMemory.ContactSlotPoolTop;
            // An earlier session's contact, a name listed for nobody, and someone else's live contact.
            Write(Field(top, 2), 1766224386);
            GlobalVariable.Get(Field(top, 3)).WriteString("Old", 16);
            Write(Field(top, 12) + 1, 1);
            // Slot top - 1 has a name but no owner listed; top - 2 has both but no field 2 value,
            // so only top - 2 survives.
            GlobalVariable.Get(Field(top - 1, 3)).WriteString("Dead", 16);
            GlobalVariable.Get(Field(top - 2, 3)).WriteString("Alive", 16);
            Write(Field(top - 2, 12) + 1, 1);

            appContacts.SweepStalePoolSlots();

            Assert.Equal("", Text(Field(top, 3)));
            Assert.Equal(0, Read(Field(top, 2)));
            Assert.Equal("", Text(Field(top - 1, 3)));
            Assert.Equal("Alive", Text(Field(top - 2, 3)));
            // With its owner entry zeroed, GameTest's teardown sweep clears the leftover name as a
            // dead one.
            Write(Field(top - 2, 12) + 1, 0);
        }
    }
}
