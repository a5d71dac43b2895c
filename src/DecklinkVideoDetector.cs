/*
 * Tracks which DeckLink inputs currently carry a locked video signal by polling every device twice
 * a second and raising an event on each change. A single lazily built instance enumerates devices
 * on a background task and then starts the timer. Each tick walks the device list and keeps Inputs
 * at one entry per device with signal, matched by name. Queries read Inputs under the same lock
 * that polls take for adds and removes.
 */
using DeckLinkAPI;

using SymeBex.Decklink.Extensions;
using SymeBex.Decklink.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace SymeBex.Decklink
{
    public class DecklinkVideoDetector
    {
        private static readonly Lazy<DecklinkVideoDetector> InstanceField = new(() => new DecklinkVideoDetector());

        private readonly Timer detectTimer;

        private readonly List<IDeckLink> deviceList = new();

        /// <summary>
        /// Held for a whole poll, so a poll that outlasts the interval delays the next one instead
        /// of running beside it.
        /// </summary>
        private readonly object detectLock = new();

        private DecklinkVideoDetector()
        {
            detectTimer = new Timer
            {
                Interval = 500
            };

            detectTimer.Elapsed += DetectTimer_Elapsed;

            // Enumeration runs off the calling thread, so Instance returns at once, and Inputs
            // stays empty until the first tick after it finishes. PopulateDevices must finish
            // before StartDetection so that the first poll sees every device.
            Task.Run(() =>
            {
                PopulateDevices();
                StartDetection();
            });
        }

        public event EventHandler<DecklinkDevice> FormatChanged;

        public event EventHandler<DecklinkDevice> VideoDetected;

        public event EventHandler<DecklinkDevice> VideoLost;

        public static DecklinkVideoDetector Instance => InstanceField.Value;

        /// <summary>
        /// Polls change this list under lock (Inputs); a caller that reads it takes the same lock.
        /// </summary>
        public List<DecklinkDevice> Inputs { get; } = new();

        public bool DeviceHasVideo(string deviceName)
        {
            lock (Inputs)
            {
                return Inputs.Any(d => d.Name == deviceName);
            }
        }

        /// <summary>
        /// Locking Inputs again inside DeviceHasVideo works because Monitor locks are reentrant.
        /// Holding the lock across both calls stops a poll from removing the entry between the
        /// check and First. An empty result means either no signal or a mode the format table
        /// lacks.
        /// </summary>
        public string GetFormat(string deviceName)
        {
            lock (Inputs)
            {
                if (!DeviceHasVideo(deviceName))
                {
                    return string.Empty;
                }

                return Inputs.First(i => i.Name == deviceName).VideoMode;
            }
        }

        public void StartDetection()
        {
            detectTimer.Start();
        }

        public void StopDetection()
        {
            detectTimer.Stop();
        }

        private void DetectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (detectLock)
            {
                DetectVideo();
            }
        }

        /// <summary>
        /// Each device lands in one of four cases per tick. A new signal adds an entry and raises
        /// VideoDetected, and a changed format raises FormatChanged. An unchanged format does
        /// nothing, and a lost signal removes any entry and raises VideoLost. Events fire on the
        /// timer's thread after the list lock is released.
        /// </summary>
        private void DetectVideo()
        {
            foreach (IDeckLink device in deviceList)
            {
                string deviceName = device.GetDeviceName();

                if (device.IsVideoDetected())
                {
                    string format = device.GetFormat();
                    DecklinkDevice existingInput = Inputs.FirstOrDefault(d => d.Name == deviceName);

                    if (existingInput == null)
                    {
                        DecklinkDevice newDecklink = new(deviceName, format, true);
                        lock (Inputs)
                        {
                            Inputs.Add(newDecklink);
                        }

                        VideoDetected?.Invoke(this, newDecklink);

                        continue;
                    }

                    // Determine if the video format has changed
                    if (existingInput.VideoMode != format)
                    {
                        existingInput.VideoMode = format;
                        FormatChanged?.Invoke(this, existingInput);
                    }

                    continue;
                }

                // Lost video
                DecklinkDevice lostDecklink = Inputs.FirstOrDefault(d => d.Name == deviceName);

                if (lostDecklink != null)
                {
                    lock (Inputs)
                    {
                        Inputs.Remove(lostDecklink);
                    }

                    VideoLost?.Invoke(this, lostDecklink);
                }
            }
        }

        /// <summary>
        /// Next returns null once the enumeration is exhausted, which ends the loop; this runs only
        /// from the constructor.
        /// </summary>
        private void PopulateDevices()
        {
            CDeckLinkIterator iterator = new CDeckLinkIterator();
            while (true)
            {
                iterator.Next(out IDeckLink device);

                if (device == null)
                {
                    break;
                }

                deviceList.Add(device);
            }
        }
    }
}
