/*
 * Checks the card extension methods directly on DeckLinkCard objects, without the detector: how a
 * device name is built and how lock state and mode become detection and format text.
 */
using DeckLinkAPI;

using SymeBex.Decklink.Extensions;

using Xunit;

namespace SymeBex.Decklink.Tests
{
    public class DecklinkExtensionTests
    {
        /// <summary>
        /// The cases expect the bare model name for a "(1)" display name, the model name plus "(2)"
        /// for a "(2)" one, and empty text when the display name is null.
        /// </summary>
        [Theory]
        [InlineData("DeckLink Duo (1)", "DeckLink Duo 2", "DeckLink Duo 2")]
        [InlineData("DeckLink Quad (2)", "DeckLink Quad 2", "DeckLink Quad 2 (2)")]
        [InlineData("DeckLink Duo (1)", "DeckLink Duo", "DeckLink Duo")]
        [InlineData(null, "DeckLink Duo", "")]
        public void GetDeviceNameNamesTheCard(string displayName, string modelName, string expected)
        {
            DeckLinkCard card = new() { DisplayName = displayName, ModelName = modelName };

            Assert.Equal(expected, card.GetDeviceName());
        }

        [Fact]
        public void ReadsSignalLockAndModeText()
        {
            DeckLinkCard card = new() { DisplayMode = _BMDDisplayMode.bmdModeHD1080i5994 };
            Assert.False(card.IsVideoDetected());

            card.SignalLocked = true;

            Assert.True(card.IsVideoDetected());
            Assert.Equal("1920x1080@29.97iT", card.GetFormat());
        }
    }
}
