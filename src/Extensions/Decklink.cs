/*
 * Adds helpers that read a DeckLink device's name, its input lock flag and its detected mode
 * through the status interface, for the detector to poll. The detected mode is turned into a
 * "width x height @ rate" string through a fixed table. A mode that is missing from the table and
 * a failed name lookup both give an empty string, which the detector stores as is.
 */
using DeckLinkAPI;

using System;
using System.Collections.Generic;

namespace SymeBex.Decklink.Extensions
{
    public static class Decklink
    {
        private static readonly Dictionary<_BMDDisplayMode, string> FourCCNameMapping = new()
        {
            { _BMDDisplayMode.bmdModeNTSC, "720x486@29.97i" }, // NTSC
            { _BMDDisplayMode.bmdModeNTSC2398, "720x486@23.98p" }, // NTSC23.98
            { _BMDDisplayMode.bmdModePAL, "720x576@25.00i" }, // PAL
            { _BMDDisplayMode.bmdModeNTSCp, "720x486@29.97i" }, // NTSCp
            { _BMDDisplayMode.bmdModePALp, "720x576@25.00i" }, // PALp
            { _BMDDisplayMode.bmdModeHD1080p2398, "1920x1080@23.98p" }, // HD1080p2398
            { _BMDDisplayMode.bmdModeHD1080p24, "1920x1080@24.00p" }, // HD1080p24
            { _BMDDisplayMode.bmdModeHD1080p25, "1920x1080@25.00p" }, // HD1080p25
            { _BMDDisplayMode.bmdModeHD1080p2997, "1920x1080@29.97p" }, // HD1080p2997
            { _BMDDisplayMode.bmdModeHD1080p30, "1920x1080@30.00p" }, // HD1080p30
            { _BMDDisplayMode.bmdModeHD1080i50, "1920x1080@25.00iT" }, // HD1080i50
            { _BMDDisplayMode.bmdModeHD1080i5994, "1920x1080@29.97iT" }, // HD1080i5994
            { _BMDDisplayMode.bmdModeHD1080i6000, "1920x1080@30.00iT" }, // HD1080i6000
            { _BMDDisplayMode.bmdModeHD1080p50, "1920x1080@50.00p" }, // HD1080p50
            { _BMDDisplayMode.bmdModeHD1080p5994, "1920x1080@59.94p" }, // HD1080p5994
            { _BMDDisplayMode.bmdModeHD1080p6000, "1920x1080@60.00p" }, // HD1080p6000
            { _BMDDisplayMode.bmdModeHD720p50, "1280x720@50.00p" }, // HD720p50
            { _BMDDisplayMode.bmdModeHD720p5994, "1280x720@59.94p" }, // HD720p5994
            { _BMDDisplayMode.bmdModeHD720p60, "1280x720@60.00p" }, // HD720p60
            { _BMDDisplayMode.bmdMode2k2398, "2048x1556@23.98p" },
            { _BMDDisplayMode.bmdMode2k24, "2048x1556@24.00p" },
            { _BMDDisplayMode.bmdMode2kDCI2398, "2048x1080@23.98p" },
            { _BMDDisplayMode.bmdMode2kDCI24, "2048x1080@24.00p" },
            { _BMDDisplayMode.bmdMode2kDCI25, "2048x1080@25.00p" },
            { _BMDDisplayMode.bmdMode4K2160p2398, "3840x2160@23.98p" }, // 4K2160p2398
            { _BMDDisplayMode.bmdMode4K2160p24, "3840x2160@24.00p" }, // 4K2160p24
            { _BMDDisplayMode.bmdMode4K2160p25, "3840x2160@25.00p" }, // 4K2160p25
            { _BMDDisplayMode.bmdMode4K2160p2997, "3840x2160@29.97p" }, // 4K2160p2997
            { _BMDDisplayMode.bmdMode4K2160p30, "3840x2160@30.00p" }, // 4K2160p30
            { _BMDDisplayMode.bmdMode4K2160p50, "3840x2160@50.00p" }, // 4K2160p50
            { _BMDDisplayMode.bmdMode4K2160p5994, "3840x2160@59.94p" }, // 4K2160p5994
            { _BMDDisplayMode.bmdMode4K2160p60, "3840x2160@60.00p" }, // 4K2160p60
            { _BMDDisplayMode.bmdMode4kDCI2398, "4096x2160@23.98p" }, // 4kDCI2398
            { _BMDDisplayMode.bmdMode4kDCI24, "4096x2160@24.00p" }, // 4kDCI24
            { _BMDDisplayMode.bmdMode4kDCI25, "4096x2160@25.00p" } // 4kDCI25
        };

        /// <summary>
        /// The display name loses a " (1)" suffix, and the model name then decides whether "Duo" or
        /// "Quad" gets a "2" added. For example, "DeckLink Duo (1)" on model "DeckLink Duo 2"
        /// becomes "DeckLink Duo" and then "DeckLink Duo 2". Any exception from the device calls
        /// gives an empty name.
        /// </summary>
        public static string GetDeviceName(this IDeckLink device)
        {
            try
            {
                device.GetDisplayName(out string deviceName);
                deviceName = deviceName.Replace(" (1)", string.Empty);

                device.GetModelName(out string modelName);

                if (modelName == "DeckLink Duo 2")
                {
                    deviceName = deviceName.Replace("Duo", "Duo 2");
                }
                else if (modelName == "DeckLink Quad 2")
                {
                    deviceName = deviceName.Replace("Quad", "Quad 2");
                }

                return deviceName;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetFormat(this IDeckLink device)
        {
            IDeckLinkStatus deviceStatus = device as IDeckLinkStatus;
            // The status query gives the mode as a long, which is cast back to the display mode
            // enum for the table lookup.
            deviceStatus.GetInt(_BMDDeckLinkStatusID.bmdDeckLinkStatusDetectedVideoInputMode, out long detectedMode);

            // A mode missing from this table gives an empty string.
            return FourCCNameMapping.TryGetValue((_BMDDisplayMode)detectedMode, out string format) ? format : string.Empty;
        }

        public static bool IsVideoDetected(this IDeckLink device)
        {
            IDeckLinkStatus deviceStatus = device as IDeckLinkStatus;
            // The locked flag arrives as an int, and Convert.ToBoolean treats any nonzero value as
            // a signal.
            deviceStatus.GetFlag(_BMDDeckLinkStatusID.bmdDeckLinkStatusVideoInputSignalLocked, out int flag);

            return Convert.ToBoolean(flag);
        }
    }
}
