/*
 * Registers two DeckLink cards, subscribes console printers to the detector's three events, then
 * walks through four signal changes, printing what the detector answers for each card by name
 * after every change. The cards go into DeckLinkCard.Installed before
 * DecklinkVideoDetector.Instance is first read, which is when the detector lists the cards.
 */
using DeckLinkAPI;

using SymeBex.Decklink;

using System;
using System.Threading;

// Runs the detector on two stand-in cards and prints what it reports as their signals change.
DeckLinkCard duo = new()
{
    DisplayName = "DeckLink Duo (1)",
    ModelName = "DeckLink Duo 2",
    DisplayMode = _BMDDisplayMode.bmdModeHD1080i50,
    SignalLocked = true
};
DeckLinkCard recorder = new() { DisplayName = "DeckLink Mini Recorder", ModelName = "DeckLink Mini Recorder" };
DeckLinkCard.Installed.Add(duo);
DeckLinkCard.Installed.Add(recorder);

DecklinkVideoDetector detector = DecklinkVideoDetector.Instance;
detector.VideoDetected += (_, device) => Console.WriteLine($"VideoDetected: {device}");
detector.FormatChanged += (_, device) => Console.WriteLine($"FormatChanged: {device}");
detector.VideoLost += (_, device) => Console.WriteLine($"VideoLost: {device}");

void Step(string what, Action change)
{
    Console.WriteLine($"-- {what}");
    change();
    // The one-second pause gives the detector time to poll and raise any events before the queries
    // below run.
    Thread.Sleep(1000);
    foreach (string name in new[] { "DeckLink Duo 2", "DeckLink Mini Recorder" })
    {
        Console.WriteLine($"   {name}: DeviceHasVideo={detector.DeviceHasVideo(name)} GetFormat=\"{detector.GetFormat(name)}\"");
    }
}

// An empty change just prints the starting state.
Step("Duo 2 has a 1080i50 signal, Mini Recorder none", () => { });
Step("Duo 2 switches to 1080p25", () => duo.DisplayMode = _BMDDisplayMode.bmdModeHD1080p25);
Step("Mini Recorder gets a 720p50 signal", () =>
{
    recorder.DisplayMode = _BMDDisplayMode.bmdModeHD720p50;
    recorder.SignalLocked = true;
});
Step("Duo 2 loses its signal", () => duo.SignalLocked = false);

detector.StopDetection();
