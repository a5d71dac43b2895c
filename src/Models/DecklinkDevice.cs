/*
 * Holds one input's name and current mode string; the detector changes VideoMode in place.
 */
namespace SymeBex.Decklink.Models
{
    public class DecklinkDevice
    {
        public DecklinkDevice(string name, string videoMode, bool isVideoDetected)
        {
            Name = name;
            VideoMode = videoMode;
            IsVideoDetected = isVideoDetected;
        }

        /// <summary>
        /// The detector creates every entry with true and never changes this value.
        /// </summary>
        public bool IsVideoDetected { get; set; }
        public string Name { get; }

        public string VideoMode { get; set; }

        public override string ToString()
        {
            return $"{Name} {VideoMode}";
        }
    }
}
