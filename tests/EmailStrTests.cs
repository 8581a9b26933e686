/*
 * Tests how an email string id maps to its EMSTR_ label and to that label's text.
 */
using GTA;
using Xunit;

namespace iFruitJailbreak.Tests {
    public class EmailStrTests {
        [Fact]
        public void EmailStr_MapsAnIdToItsLabelAndText() {
            Game.LocalizedStrings["EMSTR_42"] = "Meet me at the docks";

            Assert.Equal("EMSTR_42", EmailStr.Label(42));
            Assert.Equal("Meet me at the docks", EmailStr.Text(42));
        }

        [Fact]
        public void EmailStr_NegativeIdsHaveNoLabelOrText() {
            Assert.Equal("FAIL", EmailStr.Label(-1));
            Assert.Equal("", EmailStr.Text(-1));
            // Only EMSTR_42 is filled in, so id 43 finds no text and must read as empty, not null.
            Assert.Equal("", EmailStr.Text(43));
        }
    }
}
