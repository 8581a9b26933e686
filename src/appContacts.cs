using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GTA;
using GTA.Native;

namespace iFruitJailbreak {
    /// <summary>
    /// Exposes the phone's Contacts list pool to third-party scripts, allowing them to add and remove Contact entries.
    /// Calls to these contacts are taken over: a dialing screen with ringing is shown, and the call connects after DialingTimeMs.
    /// </summary>
    public static class appContacts {
        #region Public API

        /// <summary>
        /// Adds a custom contact named customText with iconLabel as its picture to the Contacts list.
        /// Returns the pool slot used internally. Throws InvalidOperationException if every free slot in the pool is in use.
        /// </summary>
        /// <param name="customText">Name shown for the contact. Must not be empty.</param>
        /// <param name="iconLabel">Texture name of the contact picture, at most 31 characters.</param>
        /// <param name="allOwners">List the contact for every phone owner instead of only the current one.</param>
        /// <param name="sortKey">Sort position among the contacts. A negative value uses DefaultSortKey; values are capped at 4999.</param>
        public static int AddContact(string customText, string iconLabel = "CHAR_DEFAULT", bool allOwners = true, int sortKey = -1) {
            // Names are the only input checked for emptiness; an empty icon label is written as
            // given.
            if (string.IsNullOrEmpty(customText)) throw new ArgumentException("customText cannot be empty.", nameof(customText));

            // The icon field is written 32 wide, so 31 characters leave room for the terminating
            // NUL.
            if (iconLabel.Length > 31)
                throw new ArgumentException("iconLabel is longer than " + 31 + " chars and cannot fit into the char sheet picture field.", nameof(iconLabel));

            // Example: -1 becomes DefaultSortKey (4900 unless changed), and 7000 is capped to
            // 4999.
            if (sortKey < 0) sortKey = DefaultSortKey;
            if (sortKey >= 5000) sortKey = 4999;

            int slot = FindFreeSlot();

            // Wiping first removes presence flags or text left by an earlier occupant, which the
            // writes below would not overwrite.
            ClearSlot(slot);
            WriteIdentity(slot, customText, iconLabel);
            WriteSortKey(slot, sortKey);

            // The marker lets a later session recognise slots this library wrote but no longer
            // tracks, and reclaim them.
            WriteClaimMarker(slot, ClaimMarker);

            // With allOwners false only the current owner is listed; an owner index outside 0..4
            // is ignored by SetPresenceForOwner, leaving the contact unlisted.
            int presenceCount = allOwners ? 5 : 1;
            for (int i = 0; i < presenceCount; i++) {
                int owner = allOwners ? i : Owner;
                SetPresenceForOwner(slot, owner, true);
            }

            // Registering the slot is what makes Update take over calls to it and
            // RepaintContactList draw it.
            _slotInfo[slot] = new ContactInfo {
                CustomText = customText,
                IconTxd = iconLabel
            };
            return slot;
        }

        /// <summary>
        /// Scans from the pool top down to 162, skipping reserved slots and slots already ours. A
        /// marked slot we don't track is wiped and reused; otherwise the first slot without a live
        /// contact is taken.
        /// </summary>
        private static int FindFreeSlot() {
            for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) {
                if (GtaMemory.IsReservedSlot(slot)) continue;
                if (_slotInfo.ContainsKey(slot))    continue;

                if (IsOrphanedClaim(slot)) {
                    ClearSlot(slot);
                    return slot;
                }

                if (!IsLiveContact(slot))
                    return slot;
            }
            throw new InvalidOperationException("iFruitJailbreak: All slots in the pool (" + 162 + ".." + GtaMemory.ContactSlotPoolTop + ") are occupied by ACTIVE contacts. Free up unnecessary ones using RemoveContact");
        }

        /// <summary>
        /// Removes a custom contact. Only slots added by this library are released; other slots aren't changed.
        /// </summary>
        public static void RemoveContact(int slot) {
            // Slots not added through AddContact are left untouched.
            if (!_slotInfo.ContainsKey(slot)) return;
            ClearSlot(slot);
            _slotInfo.Remove(slot);

            // Removing the contact mid-call stops the ring and returns to Idle without changing
            // the phone state.
            if (_activeSlot == slot)
                ResetCallState();
        }

        /// <summary>
        /// Must be called each frame from the main loop (e.g. in the "Tick" function).
        /// Handles taking over calls to custom contacts, connecting them and ending them.
        /// </summary>
        public static void Update() {
            int phoneState = GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>();
            int involvedSlot = GlobalVariable.Get(GtaMemory.ContactInvolvedInCallGlobal).Read<int>();

            // The tracking dictionary starts empty each session, so every marked slot found here
            // is left over from an earlier session and is wiped once.
            if (!_orphansReclaimed) {
                for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) {
                    if (!GtaMemory.IsReservedSlot(slot) && IsOrphanedClaim(slot))
                        ClearSlot(slot);
                }
                _orphansReclaimed = true;
            }

            // Runs before the call switch so the list is watched whatever the call phase.
            MonitorContactList(phoneState);

            switch (_phase) {
                case CallPhase.Idle:
                    // A call is taken over only when the phone reports 10 and the contact involved
                    // is one of ours; rewriting the state to 9 is what this class then treats as
                    // the call in progress.
                    if (phoneState == 10 && _slotInfo.ContainsKey(involvedSlot)) {
                        GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write(9);
                        _activeSlot = involvedSlot;
                        _phase = CallPhase.Dialing;
                        // Example: with DialingTimeMs 4000 the call connects 4 s later; values
                        // below 500 still wait 500 ms.
                        _connectAtGameTime = Game.GameTime + Math.Max(DialingTimeMs, 500);
                        StartRingSound();
                        DrawCallScreen(involvedSlot, "CELL_211");
                    }
                    break;

                case CallPhase.Dialing:
                    // Any state other than 9 means the call left our control, so the takeover
                    // ends.
                    if (phoneState != 9) {
                        FinishHijackedCall(phoneState);
                        break;
                    }
                    MaintainRingSound();
                    if (Game.GameTime >= _connectAtGameTime)
                        Connect();
                    break;

                case CallPhase.Connected:
                    if (phoneState != 9) {
                        FinishHijackedCall(phoneState);
                    }
                    break;
            }
        }


        private static void FinishHijackedCall(int currentPhoneState) {
            // Only states above 3 are forced back to 3; lower states are left as the game set
            // them.
            if (currentPhoneState > 3)
                GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write(3);
            ResetCallState();
        }

        /// <summary>
        /// Repaints our rows in the Contacts list shortly after the list is shown or its rows change.
        /// </summary>
        private static void MonitorContactList(int phoneState) {
            // The list counts as shown only in state 7 while the appcontacts script has a running
            // thread.
            bool show = phoneState == 7 && IsContactsAppRunning();
            bool wasShown = _prevPhoneState == 7;
            _prevPhoneState = phoneState;

            if (!show) {
                // Clearing the hash and timer here makes the next opening of the list schedule a
                // fresh repaint.
                _repaintDueAtGameTime = 0;
                _lastRowMapHash = 0;
                return;
            }

            // Hash of the rows that show our contacts
            int hash = 17;
            for (int row = 0; row < GtaMemory.ContactListRowCount; row++) {
                int slot = GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>();
                if (_slotInfo.ContainsKey(slot))
                    hash = unchecked(hash * 31 + (row << 9) + slot);
            }

            // Repaint 150 ms after the list appears or our rows move.
            if ((show && !wasShown) || hash != _lastRowMapHash)
                _repaintDueAtGameTime = Game.GameTime + 150;
            
            _lastRowMapHash = hash;

            if (_repaintDueAtGameTime != 0 && Game.GameTime >= _repaintDueAtGameTime) {
                RepaintContactList();
                _repaintDueAtGameTime = 0;
            }
        }

        public static void RepaintContactList() {
            int scaleObj = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            // A zero handle means there is no phone movie to draw into.
            if (scaleObj == 0) return;

            bool drewAny = false;

            for (int row = 0; row < GtaMemory.ContactListRowCount; row++) {
                int slot = GlobalVariable.Get(GtaMemory.ContactListRow(row)).Read<int>();
                if (!_slotInfo.TryGetValue(slot, out ContactInfo info)) continue;

                // Rows are overwritten in view 2 with the name twice and the icon as substrings of
                // CELL_2000.
                Function.Call((Hash)0xF6E48914C7A8694E, scaleObj, "SET_DATA_SLOT"); // BEGIN_SCALEFORM_MOVIE_METHOD
                Function.Call((Hash)0xC3D0841A0CC546A6, 2);   // SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT
                Function.Call((Hash)0xC3D0841A0CC546A6, row);
                Function.Call((Hash)0xC3D0841A0CC546A6, 0);

                PushScaleformLabel("CELL_2000", info.CustomText);
                PushScaleformLabel("CELL_2000", info.CustomText);
                PushScaleformLabel("CELL_2000", info.IconTxd);

                Function.Call((Hash)0xC6796A8FFA375E53); // END_SCALEFORM_MOVIE_METHOD

                drewAny = true;
            }
            // DISPLAY_VIEW is only sent when at least one of our rows was redrawn.
            if (!drewAny) return;

            Function.Call((Hash)0xF6E48914C7A8694E, scaleObj, "DISPLAY_VIEW"); // BEGIN_SCALEFORM_MOVIE_METHOD
            Function.Call((Hash)0xC3D0841A0CC546A6, 2);   // SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT
            Function.Call((Hash)0xC6796A8FFA375E53); // END_SCALEFORM_MOVIE_METHOD
        }

        private static bool IsContactsAppRunning() {
            return Function.Call<int>((Hash)0x2C83A9DA6BFFC4F9, Game.GenerateHash("appcontacts")) > 0; // number of threads running the script
        }

        /// <summary>
        /// Returns true ONCE when the call to that slot has just connected.
        /// </summary>
        public static bool JustConnected(int slot) {
            if (!_slotInfo.ContainsKey(slot)) return false;
            // The flag is consumed by the first query for the matching slot; later calls return
            // false until the next connection.
            if (_justConnectedFlag && _justConnectedSlot == slot) {
                _justConnectedFlag = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true while the call to that slot is connected.
        /// </summary>
        public static bool IsInCall(int slot) => _phase == CallPhase.Connected && _activeSlot == slot;

        /// <summary>
        /// Returns true while the call to that slot is dialing.
        /// </summary>
        public static bool IsDialing(int slot) => _phase == CallPhase.Dialing && _activeSlot == slot;

        /// <summary>
        /// Ends any ongoing call to a custom contact and resets the call state.
        /// </summary>
        public static void EndCall() {
            // Does nothing while no call is being handled.
            if (_phase == CallPhase.Idle) return;

            Function.Call((Hash)0x9AEB285D1818C9AC);
            GlobalVariable.Get(GtaMemory.ConversationRepeatTimerGlobal).Write(0);
            Function.Call((Hash)0xD79DEEFB53455EBA, false); // STOP_SCRIPTED_CONVERSATION
            GlobalVariable.Get(GtaMemory.ConversationStatusGlobal).Write(6);
            GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write(3);
            ResetCallState();
        }

        public static void SweepStalePoolSlots() {
            for (int slot = GtaMemory.ContactSlotPoolTop; slot >= 162; slot--) {
                if (GtaMemory.IsReservedSlot(slot)) continue;

                if (IsOrphanedClaim(slot))
                    ClearSlot(slot);
                else if (!IsLiveContact(slot)) {
                    // Non-live slots are wiped only if they still hold a name or sort key; empty
                    // ones are left as they are.
                    if (!string.IsNullOrEmpty(ReadName(slot)) || ReadSortKey(slot) != 0)
                        ClearSlot(slot);
                }
            }
        }
        #endregion

        #region Internal Logic
        // A slot holds a live contact when it has a name and is listed for at least one owner.
        private static bool IsLiveContact(int slot) {
            if (string.IsNullOrEmpty(ReadName(slot))) return false;
            // Only the first presence field is checked; the second field written by
            // SetPresenceForOwner is not read.
            for (int o = 0; o < 5; o++) {
                if (ReadPresence(slot, o) == 1) return true;
            }
            return false;
        }

        private static int  ReadPresence(int slot, int owner) => GlobalVariable.Get(GtaMemory.CharSheetField(slot, 12) + 1 + owner).Read<int>();
        private static string ReadName(int slot) {
            IntPtr p = GlobalVariable.Get(GtaMemory.CharSheetField(slot, 3)).MemoryAddress;
            if (p == IntPtr.Zero) return "";
            // At most 16 bytes are read, matching the width WriteIdentity uses for the name.
            string s = Marshal.PtrToStringAnsi(p, 16);
            if (string.IsNullOrEmpty(s)) return "";
            int nul = s.IndexOf('\0');
            return nul < 0 ? s : s.Substring(0, nul);
        }
        private static int  ReadSortKey(int slot)               => GlobalVariable.Get(GtaMemory.CharSheetField(slot, 1)).Read<int>();
        private static void WriteSortKey(int slot, int sortKey) => GlobalVariable.Get(GtaMemory.CharSheetField(slot, 1)).Write(sortKey);

        private static void ClearSlot(int slot) {
            WriteIdentity(slot, "", "");
            WriteSortKey(slot, 0);
            WriteClaimMarker(slot, 0);
            // Unlists the slot for all five owners, not only those set when it was added.
            for (int o = 0; o < 5; o++) SetPresenceForOwner(slot, o, false);
        }

        private static void WriteClaimMarker(int slot, int value) => GlobalVariable.Get(GtaMemory.CharSheetField(slot, 2)).Write(value);
        private static bool HasClaimMarker(int slot) => GlobalVariable.Get(GtaMemory.CharSheetField(slot, 2)).Read<int>() == ClaimMarker;
        private static bool IsOrphanedClaim(int slot) => HasClaimMarker(slot) && !_slotInfo.ContainsKey(slot);
        #endregion

        #region Call Screen and Ring
        private static void Connect() {
            StopRingSound();
            DrawCallScreen(_activeSlot, "CELL_219");
            _phase = CallPhase.Connected;
            _justConnectedFlag = true;
            _justConnectedSlot = _activeSlot;
        }

        /// <summary>
        /// Fills the call screen's data slot with the contact's name, picture and the given status label, then shows it.
        /// </summary>
        private static void DrawCallScreen(int slot, string statusGxtLabel) {
            int scaleObj = GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (scaleObj == 0) return;
            // If the handle is zero or the slot isn't ours, nothing is drawn but the call phase
            // still advances.
            if (!_slotInfo.TryGetValue(slot, out ContactInfo info)) return;

            // Clear the previous call screen data
            Function.Call((Hash)0xF6E48914C7A8694E, scaleObj, "SET_DATA_SLOT_EMPTY"); // BEGIN_SCALEFORM_MOVIE_METHOD
            Function.Call((Hash)0xC3D0841A0CC546A6, 4);   // SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT
            Function.Call((Hash)0xC6796A8FFA375E53); // END_SCALEFORM_MOVIE_METHOD

            // Build row data: SET_DATA_SLOT, 4, 0, 3, <customName>, <txd>, <statusLabel>, <customName>
            Function.Call((Hash)0xF6E48914C7A8694E, scaleObj, "SET_DATA_SLOT");
            Function.Call((Hash)0xC3D0841A0CC546A6, 4);
            Function.Call((Hash)0xC3D0841A0CC546A6, 0);
            Function.Call((Hash)0xC3D0841A0CC546A6, 3);
            PushScaleformLabel("CELL_2000", info.CustomText);
            PushScaleformLabel("CELL_2000", info.IconTxd);
            // With a single argument C# picks the one-parameter overload, so the status is pushed
            // as a bare label.
            PushScaleformLabel(statusGxtLabel);
            PushScaleformLabel("CELL_2000", info.CustomText);
            Function.Call((Hash)0xC6796A8FFA375E53);

            // Show the view
            Function.Call((Hash)0xF6E48914C7A8694E, scaleObj, "DISPLAY_VIEW");
            Function.Call((Hash)0xC3D0841A0CC546A6, 4);
            Function.Call((Hash)0xC6796A8FFA375E53);
        }

        private static void PushScaleformLabel(string gxtLabel, string customText = null) {
            Function.Call((Hash)0x80338406F3475E55, gxtLabel); // BEGIN_TEXT_COMMAND_SCALEFORM_STRING
            // A null or empty text pushes the label with no substring.
            if (!string.IsNullOrEmpty(customText))
                Function.Call((Hash)0x6C188BE134E074AA, customText); // ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME
            Function.Call((Hash)0x362E2D3FE93A9959); // END_TEXT_COMMAND_SCALEFORM_STRING
        }

        private static void PushScaleformLabel(string gxtLabel)
        {
            Function.Call((Hash)0x80338406F3475E55, gxtLabel); // BEGIN_TEXT_COMMAND_SCALEFORM_STRING
            Function.Call((Hash)0x362E2D3FE93A9959); // END_TEXT_COMMAND_SCALEFORM_STRING
        }

        private static void StartRingSound() {
            // Stopping first releases any previous sound ID before a new one is taken.
            StopRingSound();
            _ringSoundId = Function.Call<int>((Hash)0x430386FE9BF80B45); // GET_SOUND_ID
            Function.Call((Hash)0x67C540AA08E4A6F5, _ringSoundId,
                          "Dial_and_Remote_Ring", GetPhoneSoundSet(), true); // PLAY_SOUND_FRONTEND
        }

        private static void MaintainRingSound() {
            if (_ringSoundId == -1) return;
            // After the first dial sound ends, "Remote_Ring" is replayed on the same ID for as
            // long as dialing lasts.
            if (Function.Call<bool>((Hash)0xFCBDCE714A7C88E5, _ringSoundId)) // HAS_SOUND_FINISHED
                Function.Call((Hash)0x67C540AA08E4A6F5, _ringSoundId,
                              "Remote_Ring", GetPhoneSoundSet(), true);
        }

        private static void StopRingSound() {
            if (_ringSoundId == -1) return;
            Function.Call((Hash)0xA3B0C41BA5CC0BB5, _ringSoundId);        // STOP_SOUND
            Function.Call((Hash)0x353FC880830B88FA, _ringSoundId);  // RELEASE_SOUND_ID
            _ringSoundId = -1;
        }

        private static string GetPhoneSoundSet() {
            uint model = (uint)Game.Player.Character.Model.Hash;
            if (model == 0x0D7114C9) return "Phone_SoundSet_Michael";
            if (model == 0x9B22DBAF) return "Phone_SoundSet_Franklin";
            if (model == 0x9B810FA2) return "Phone_SoundSet_Trevor";
            // Any other player model falls back to the default sound set.
            return "Phone_SoundSet_Default";
        }

        /// <summary>
        /// Also clears a pending JustConnected, so a flag never carries over to a later call.
        /// </summary>
        private static void ResetCallState() {
            StopRingSound();
            _phase = CallPhase.Idle;
            _activeSlot = -1;
            _justConnectedFlag = false;
            _justConnectedSlot = -1;
        }

        private static int Owner => GlobalVariable.Get(GtaMemory.PhoneOwnerIndex).Read<int>();
        
        private static void SetPresenceForOwner(int slot, int owner, bool listed) {
            // Owner indices outside 0..4 are ignored.
            if (owner < 0 || owner >= 5) return;
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 12) + 1 + owner).Write(listed ? 1 : 0);
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 24) + 1 + owner).Write(listed ? 1 : 0);
        }

        private static void WriteIdentity(int slot, string nameText, string iconLabel) {
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 3)).WriteString(nameText, 16);
            GlobalVariable.Get(GtaMemory.CharSheetField(slot, 7)).WriteString(iconLabel, 32);
        }
        #endregion

        #region Fields
        /// <summary>
        /// Written into field 2 of slots this library fills; see IsOrphanedClaim.
        /// </summary>
        private const int ClaimMarker = 1766224386;

        private static readonly Dictionary<int, ContactInfo> _slotInfo = new Dictionary<int, ContactInfo>();

        private static CallPhase _phase = CallPhase.Idle;
        private static int _activeSlot = -1;
        private static int _justConnectedSlot = -1;
        private static int _ringSoundId = -1;
        private static int _prevPhoneState = -1;
        private static int _connectAtGameTime;
        private static bool _justConnectedFlag;
        private static int _repaintDueAtGameTime;
        private static int _lastRowMapHash;
        private static bool _orphansReclaimed;

        private class ContactInfo {
            public string CustomText;
            public string IconTxd;
        }

        // Sort key used when AddContact is called with a negative sortKey.
        public static int DialingTimeMs      = 4000;
        public static int DefaultSortKey     = 4900;

        private enum CallPhase { Idle, Dialing, Connected }
        #endregion Fields
    }
}
