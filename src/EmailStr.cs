/*
 * Builds EMSTR_ text labels from numeric ids and looks up their localized game text.
 */
using GTA;

namespace iFruitJailbreak {
    internal static class EmailStr {
        internal static string Label(int id) => id > -1 ? "EMSTR_" + id : "FAIL";
        /// <summary>
        /// Negative ids and null lookups both yield an empty string.
        /// </summary>
        internal static string Text(int id) => id >= 0 ? (Game.GetLocalizedString(Label(id)) ?? "") : "";
    }
}
