// Stand-in for the DeckLink card, its driver and Blackmagic's DeckLinkAPI COM interop, which can't
// run here. It holds only the members that src/ calls; cards are DeckLinkCard objects that the
// caller adds to DeckLinkCard.Installed before the detector is first touched, and whose names,
// signal lock and display mode the caller sets and changes as a real signal would.

using System;
using System.Collections.Generic;

namespace DeckLinkAPI
{
    public enum _BMDDisplayMode
    {
        bmdModeNTSC,
        bmdModeNTSC2398,
        bmdModePAL,
        bmdModeNTSCp,
        bmdModePALp,
        bmdModeHD1080p2398,
        bmdModeHD1080p24,
        bmdModeHD1080p25,
        bmdModeHD1080p2997,
        bmdModeHD1080p30,
        bmdModeHD1080i50,
        bmdModeHD1080i5994,
        bmdModeHD1080i6000,
        bmdModeHD1080p50,
        bmdModeHD1080p5994,
        bmdModeHD1080p6000,
        bmdModeHD720p50,
        bmdModeHD720p5994,
        bmdModeHD720p60,
        bmdMode2k2398,
        bmdMode2k24,
        bmdMode2kDCI2398,
        bmdMode2kDCI24,
        bmdMode2kDCI25,
        bmdMode4K2160p2398,
        bmdMode4K2160p24,
        bmdMode4K2160p25,
        bmdMode4K2160p2997,
        bmdMode4K2160p30,
        bmdMode4K2160p50,
        bmdMode4K2160p5994,
        bmdMode4K2160p60,
        bmdMode4kDCI2398,
        bmdMode4kDCI24,
        bmdMode4kDCI25
    }

    public enum _BMDDeckLinkStatusID
    {
        bmdDeckLinkStatusDetectedVideoInputMode,
        bmdDeckLinkStatusVideoInputSignalLocked
    }

    public interface IDeckLink
    {
        void GetModelName(out string modelName);

        void GetDisplayName(out string displayName);
    }

    public interface IDeckLinkStatus
    {
        void GetFlag(_BMDDeckLinkStatusID statusID, out int value);

        void GetInt(_BMDDeckLinkStatusID statusID, out long value);
    }

    public class DeckLinkCard : IDeckLink, IDeckLinkStatus
    {
        /// <summary>
        /// The cards in the machine, in the order the iterator hands them out.
        /// </summary>
        public static List<DeckLinkCard> Installed { get; } = new();

        public string DisplayName { get; set; }

        public string ModelName { get; set; }

        public bool SignalLocked { get; set; }

        public _BMDDisplayMode DisplayMode { get; set; }

        public void GetModelName(out string modelName)
        {
            modelName = ModelName;
        }

        public void GetDisplayName(out string displayName)
        {
            displayName = DisplayName;
        }

        public void GetFlag(_BMDDeckLinkStatusID statusID, out int value)
        {
            if (statusID != _BMDDeckLinkStatusID.bmdDeckLinkStatusVideoInputSignalLocked)
            {
                throw new ArgumentOutOfRangeException(nameof(statusID));
            }

            value = SignalLocked ? 1 : 0;
        }

        public void GetInt(_BMDDeckLinkStatusID statusID, out long value)
        {
            if (statusID != _BMDDeckLinkStatusID.bmdDeckLinkStatusDetectedVideoInputMode)
            {
                throw new ArgumentOutOfRangeException(nameof(statusID));
            }

            value = (long)DisplayMode;
        }
    }

    public class CDeckLinkIterator
    {
        private int next;

        /// <summary>
        /// Hands out each installed card once, then null.
        /// </summary>
        public void Next(out IDeckLink deckLinkInstance)
        {
            deckLinkInstance = next < DeckLinkCard.Installed.Count ? DeckLinkCard.Installed[next++] : null;
        }
    }
}
