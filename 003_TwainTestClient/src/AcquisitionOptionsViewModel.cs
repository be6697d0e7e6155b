/*
 * Exposes five on/off acquisition settings to data binding by reading and writing straight through
 * to one AcquisitionOptions object, so edits made in the options panel change the same instance
 * that a scan request later receives. Each setter writes the option and raises PropertyChanged
 * with the property's name.
 */
using Twain.Contracts;

namespace TwainTestClient
{
    class AcquisitionOptionsViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the caller's instance, and the setters below change that same object rather than a
        /// copy kept here.
        /// </summary>
        private readonly AcquisitionOptions _acquisitionOptions;

        public AcquisitionOptionsViewModel(AcquisitionOptions acquisitionOptions)
        {
            _acquisitionOptions = acquisitionOptions;
        }

        public bool HideUI
        {
            get { return _acquisitionOptions.HideUI; }
            set
            {
                // The early return keeps bindings from being told of a change when the value did
                // not change.
                if (_acquisitionOptions.HideUI == value) return;
                _acquisitionOptions.HideUI = value;
                RaisePropertyChanged("HideUI");
            }
        }

        public bool ModalUI
        {
            get { return _acquisitionOptions.ModalUI; }
            set
            {
                if (_acquisitionOptions.ModalUI == value) return;
                _acquisitionOptions.ModalUI = value;
                RaisePropertyChanged("ModalUI");
            }
        }

        public bool AutoFeed
        {
            get { return _acquisitionOptions.AutoFeed; }
            set
            {
                if (_acquisitionOptions.AutoFeed == value) return;
                _acquisitionOptions.AutoFeed = value;
                RaisePropertyChanged("AutoFeed");
            }
        }

        public bool AutoScan
        {
            get { return _acquisitionOptions.AutoScan; }
            set
            {
                if (_acquisitionOptions.AutoScan == value) return;
                _acquisitionOptions.AutoScan = value;
                RaisePropertyChanged("AutoScan");
            }
        }

        public bool Duplex
        {
            get { return _acquisitionOptions.Duplex; }
            set
            {
                if (_acquisitionOptions.Duplex == value) return;
                _acquisitionOptions.Duplex = value;
                RaisePropertyChanged("Duplex");
            }
        }
    }
}
