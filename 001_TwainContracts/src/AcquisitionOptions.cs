/*
 * Holds the scanner acquisition switches a client sends to the TWAIN server, serialized as a data
 * contract so each flag crosses the service boundary.
 */
namespace Twain.Contracts
{
    using System.Runtime.Serialization;

    [DataContract]
    public class AcquisitionOptions
    {
        /// <summary>
        /// Defaults hide the device's own interface and leave feeding, automatic scanning and
        /// duplex off.
        /// </summary>
        public AcquisitionOptions()
        {
            this.HideUI = true;
            this.ModalUI = false;
            this.AutoFeed = false;
            this.AutoScan = false;
            this.Duplex = false;
        }

        /// <summary>
        /// Runs the default constructor first, then overwrites every flag with the given value.
        /// </summary>
        public AcquisitionOptions(bool hideUI, bool modalUI, bool autoFeed, bool autoScan, bool duplex)
            : this()
        {
            this.HideUI = hideUI;
            this.ModalUI = modalUI;
            this.AutoFeed = autoFeed;
            this.AutoScan = autoScan;
            this.Duplex = duplex;
        }

        [DataMember]
        public bool HideUI { get; set; }

        [DataMember]
        public bool ModalUI { get; set; }

        [DataMember]
        public bool AutoFeed { get; set; }

        [DataMember]
        public bool AutoScan { get; set; }

        [DataMember]
        public bool Duplex { get; set; }
    }
}
