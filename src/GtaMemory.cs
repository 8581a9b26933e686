using System;

namespace iFruitJailbreak {
	/// <summary>
	/// Where the phone's data lives in the running game's script globals.  Every index differs between
	/// game versions, so each one is read from the GlobalsDatabase of the running version.
	/// </summary>
	internal static class GtaMemory {
		private static GlobalsDatabase _db;

		// Loaded on first use rather than in a static constructor, so that a failed load reaches the
		// caller as GlobalsVersionException and the next call tries again.
		private static GlobalsDatabase Db => _db ?? (_db = GlobalsDatabase.Load());

		internal static Int32 PhoneStateGlobal              => Db.Get("PhoneStateGlobal");
		internal static Int32 ContactInvolvedInCallGlobal   => Db.Get("ContactInvolvedInCallGlobal");
		internal static Int32 PhoneScaleformHandleGlobal    => Db.Get("PhoneScaleformHandleGlobal");
		internal static Int32 ConversationRepeatTimerGlobal => Db.Get("ConversationRepeatTimerGlobal");
		internal static Int32 ConversationStatusGlobal      => Db.Get("ConversationStatusGlobal");
		internal static Int32 PhoneOwnerIndex               => Db.Get("PhoneOwnerIndex");

		internal static Int32 ContactListRowCount => Db.Get("ContactListRowCount");

		/// <summary>The global holding the char-sheet slot shown at that row of the Contacts list.</summary>
		internal static Int32 ContactListRow(Int32 row) {
			// A script array starts with its size, so the rows begin one global after its base.
			return Db.Get("ContactListRowsGlobal") + 1 + (row * Db.Get("ContactListRowSize"));
		}

		internal static Int32 ContactSlotPoolTop => Db.Get("ContactSlotPoolTop");

		/// <summary>True for a pool slot that the game keeps for itself (ReservedSlot0..ReservedSlotCount-1).</summary>
		internal static Boolean IsReservedSlot(Int32 slot) {
			Int32 count = Db.Get("ReservedSlotCount");
			for(Int32 i = 0; i < count; i++) {
				if(Db.Get("ReservedSlot" + i) == slot) {
					return true;
				}
			}
			return false;
		}

		/// <summary>The global of one field of a char-sheet entry.</summary>
		internal static Int32 CharSheetField(Int32 slot, Int32 field) {
			return Db.Get("CharSheetGlobal") + 1 + (slot * Db.Get("CharSheetEntrySize")) + field;
		}
	}
}
