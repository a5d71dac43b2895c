/*
 * Drives the shared DecklinkVideoDetector singleton through DeckLinkCard objects and checks its
 * events, its input list and its by-name queries. Each test owns one card, changes its lock or
 * mode, and waits on a blocking queue that Watch fills from the detector's events. Next takes from
 * that queue with a timeout, so a missing event fails the test instead of hanging it. The
 * detector, its handlers and each card's last state outlive every test, so handlers filter by card
 * name.
 */
using DeckLinkAPI;

using SymeBex.Decklink.Extensions;
using SymeBex.Decklink.Models;

using System;
using System.Threading;

using Xunit;

using Events = System.Collections.Concurrent.BlockingCollection<(string Kind, SymeBex.Decklink.Models.DecklinkDevice Device, bool HasVideo)>;

namespace SymeBex.Decklink.Tests
{
    public class DetectorTests
    {
        /// <summary>
        /// This is the upper bound Next waits for an expected event before failing.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        // Three polls: long enough for a change to have been seen if it raised anything.
        private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(1.5);

        // The detector lists the cards once, on first touch, so every card is installed first.
        private static readonly DeckLinkCard Unmapped = Install("DeckLink Unmapped");
        private static readonly DeckLinkCard Found = Install("DeckLink Found");
        private static readonly DeckLinkCard Dark = Install("DeckLink Dark");
        private static readonly DeckLinkCard Changing = Install("DeckLink Changing");
        private static readonly DeckLinkCard Losing = Install("DeckLink Losing");
        private static readonly DeckLinkCard Queried = Install("DeckLink Queried");
        private static readonly DeckLinkCard Paused = Install("DeckLink Paused");

        /// <summary>
        /// This is declared after every Install field, and static initializers run in textual
        /// order, so all cards are listed before Instance is first read.
        /// </summary>
        private static readonly DecklinkVideoDetector Detector = DecklinkVideoDetector.Instance;

        [Fact]
        public void CardThatGetsSignalIsListedAndRaisesVideoDetected()
        {
            // A mode outside the format table gives empty text and doesn't stop the poll of the
            // cards after it.
            Lock(Unmapped, (_BMDDisplayMode)999);
            // Watch comes before Lock so the handlers are attached before the card can be seen
            // with a signal.
            var events = Watch(Found);
            Lock(Found, _BMDDisplayMode.bmdModeHD1080i50);

            var (kind, device, _) = Next(events);
            Assert.Equal("detected", kind);
            Assert.Equal("DeckLink Found", device.Name);
            Assert.Equal("1920x1080@25.00iT", device.VideoMode);
            Assert.Contains(device, Detector.Inputs);
            // Dark is never locked in any test, so it never appears among the inputs.
            Assert.DoesNotContain(Detector.Inputs, d => d.Name == "DeckLink Dark");
            // Unmapped counts as having video because it is locked, even though its mode gives
            // empty format text.
            Assert.True(Detector.DeviceHasVideo("DeckLink Unmapped"));
            Assert.Equal(string.Empty, Detector.GetFormat("DeckLink Unmapped"));
        }

        [Fact]
        public void ModeWhoseTextChangesRaisesFormatChanged()
        {
            var events = Watch(Changing);
            Lock(Changing, _BMDDisplayMode.bmdModeNTSC);
            Assert.Equal("detected", Next(events).Kind);

            // NTSCp has the same text as NTSC, so only the second change is reported.
            Changing.DisplayMode = _BMDDisplayMode.bmdModeNTSCp;
            // The pause lets polls see NTSCp; had it raised FormatChanged, the next event would
            // carry the NTSC text and fail the assert below.
            Thread.Sleep(Quiet);
            Changing.DisplayMode = _BMDDisplayMode.bmdModeHD1080p25;

            var (kind, device, _) = Next(events);
            Assert.Equal("changed", kind);
            Assert.Equal("1920x1080@25.00p", device.VideoMode);
        }

        [Fact]
        public void CardThatLosesSignalIsRemovedBeforeVideoLost()
        {
            var events = Watch(Losing);

            // A VideoDetected handler that outlasts several polls, while the signal goes away:
            // the next poll waits for it, so VideoLost comes after it.
            EventHandler<DecklinkDevice> slow = (_, device) =>
            {
                if (device.Name == "DeckLink Losing")
                {
                    Losing.SignalLocked = false;
                    Thread.Sleep(Quiet);
                    events.Add(("handled", device, true));
                }
            };
            // slow is added after Watch's handlers, so the test expects the recorded detected
            // event before handled.
            Detector.VideoDetected += slow;
            Lock(Losing, _BMDDisplayMode.bmdModeHD720p50);
            Assert.Equal("detected", Next(events).Kind);
            Assert.Equal("handled", Next(events).Kind);
            // This is removed so it no longer unlocks the card on later events.
            Detector.VideoDetected -= slow;

            var (kind, device, hasVideo) = Next(events);
            Assert.Equal("lost", kind);
            Assert.Equal("DeckLink Losing", device.Name);
            // HasVideo was read inside the VideoLost handler, so false means the card had already
            // left the detector's state when the event was raised.
            Assert.False(hasVideo);
            Assert.DoesNotContain(device, Detector.Inputs);
        }

        [Fact]
        public void DeviceHasVideoAndGetFormatAnswerByName()
        {
            var events = Watch(Queried);
            Lock(Queried, _BMDDisplayMode.bmdMode4K2160p50);
            // This only waits for detection; the event itself isn't checked.
            Next(events);

            Assert.True(Detector.DeviceHasVideo("DeckLink Queried"));
            Assert.Equal("3840x2160@50.00p", Detector.GetFormat("DeckLink Queried"));
            Assert.False(Detector.DeviceHasVideo("DeckLink Dark"));
            Assert.Equal(string.Empty, Detector.GetFormat("DeckLink Dark"));
            // A name the detector never listed gives false and empty text rather than an
            // exception.
            Assert.False(Detector.DeviceHasVideo("No Such Card"));
            Assert.Equal(string.Empty, Detector.GetFormat("No Such Card"));
        }

        [Fact]
        public void StopDetectionPausesPollsUntilStartDetection()
        {
            var events = Watch(Paused);
            Lock(Paused, _BMDDisplayMode.bmdModePAL);
            Assert.Equal("detected", Next(events).Kind);

            Detector.StopDetection();
            try
            {
                Paused.SignalLocked = false;
                // While polling is stopped, nothing may arrive within three polls' time, even
                // though the card lost its signal.
                Assert.False(events.TryTake(out _, Quiet));
            }
            finally
            {
                // Detection is restarted in finally so a failed assert doesn't leave the shared
                // detector stopped for later tests.
                Detector.StartDetection();
            }

            // The loss made while stopped is reported once polling resumes.
            Assert.Equal("lost", Next(events).Kind);
        }

        private static DeckLinkCard Install(string displayName)
        {
            DeckLinkCard card = new() { DisplayName = displayName, ModelName = "DeckLink Mini Recorder" };
            DeckLinkCard.Installed.Add(card);
            return card;
        }

        private static void Lock(DeckLinkCard card, _BMDDisplayMode mode)
        {
            card.DisplayMode = mode;
            card.SignalLocked = true;
        }

        /// <summary>
        /// Records the card's events, each with what DeviceHasVideo answered inside the handler.
        /// </summary>
        private static Events Watch(DeckLinkCard card)
        {
            Events events = new();
            // Handlers match on the card's device name, which is the Name the detector gives the
            // card, as the asserts on device.Name expect.
            string name = card.GetDeviceName();
            // These handlers are never removed, so they keep running after their test ends; the
            // name check keeps other cards' events out of this queue.
            EventHandler<DecklinkDevice> Record(string kind) => (_, device) =>
            {
                if (device.Name == name)
                {
                    // DeviceHasVideo is read while the handler runs, capturing the detector's
                    // state at the moment the event is raised.
                    events.Add((kind, device, Detector.DeviceHasVideo(name)));
                }
            };
            Detector.VideoDetected += Record("detected");
            Detector.FormatChanged += Record("changed");
            Detector.VideoLost += Record("lost");
            return events;
        }

        private static (string Kind, DecklinkDevice Device, bool HasVideo) Next(Events events)
        {
            // A timeout fails the test with a message instead of blocking forever on an event that
            // never comes.
            Assert.True(events.TryTake(out var next, Timeout), "no event within the timeout");
            return next;
        }
    }
}
