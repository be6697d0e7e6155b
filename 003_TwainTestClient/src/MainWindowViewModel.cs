/*
 * Drives the main window: it lists TWAIN sources through a TwainServerProxy, acquires scans from
 * the selected source with the options edited in AcquisitionOptionsViewModel, and shows the image
 * files kept for that source. Two collections stay in step, the displayed file names and a
 * name-to-path map used to open a file on double click. Commands wrap the private methods;
 * inquiring sources selects the first one, and a selection change reloads the list from that
 * source's transfer folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Twain.Contracts;

namespace TwainTestClient
{
    class MainWindowViewModel : ViewModelBase
    {
        private readonly ITwainServer _twainServer;
        private readonly AcquisitionOptions _acquisitionOptions;
        private readonly AcquisitionOptionsViewModel _acquisitionOptionsViewModel;
        /// <summary>
        /// _acquiredImages and _scans are filled and cleared together, with the file name as the
        /// dictionary key.
        /// </summary>
        private readonly ObservableCollection<string> _acquiredImages = new ObservableCollection<string>();
        private readonly Dictionary<string, string> _scans = new Dictionary<string, string>();
        private bool _showOptions = false;

        public MainWindowViewModel()
        {
            TwainSources = new List<string>();
            SelectedTwainSource = string.Empty;
            SelectedImage = string.Empty;
            _twainServer = new TwainServerProxy();
            _acquisitionOptions = new AcquisitionOptions();
            _acquisitionOptionsViewModel = new AcquisitionOptionsViewModel(_acquisitionOptions);

            ToggleOptionsCommand =
                new DelegateCommand(
                    execute: p => { ShowOptions = !ShowOptions; },
                    canExecute: p => true
                );

            GetTwainSourcesCommand =
                new DelegateCommand(
                    execute: p => InquireTwainSources(),
                    canExecute: p => true
                );

            SelectedTwainSourceChangedCommand =
                new DelegateCommand(
                    execute: p => SelectedTwainSourceChanged(),
                    canExecute: p => true
                );

            // Acquire is enabled only for a non-empty source name, because Any on a string checks
            // for at least one character.
            AcquireImageCommand =
                new DelegateCommand(
                    execute: p => AcquireImage(),
                    canExecute: p => SelectedTwainSource.Any()
                );

            ShowDoubleClickedImageCommand =
                new DelegateCommand(
                    execute: p => ShowDoubleClickedImage(),
                    canExecute: p => AcquiredImages.Any()
                );
        }

        public DelegateCommand GetTwainSourcesCommand { get; private set; }
        public DelegateCommand ToggleOptionsCommand { get; private set; }
        public DelegateCommand SelectedTwainSourceChangedCommand { get; private set; }
        public DelegateCommand AcquireImageCommand { get; private set; }
        public DelegateCommand ShowDoubleClickedImageCommand { get; private set; }

        public bool ShowOptions
        {
            get { return _showOptions; }
            private set
            {
                _showOptions = value;
                RaisePropertyChanged("ShowOptions");
                // The button text is derived from _showOptions, so its binding must be told to
                // refresh as well.
                RaisePropertyChanged("ShowOptionButtonText");
            }
        }

        public string ShowOptionButtonText
        {
            get{ return _showOptions ? "Hide Options" : "Show Options";}
        }

        public IEnumerable<string> TwainSources { get; private set; }

        public ObservableCollection<string> AcquiredImages
        {
            get { return _acquiredImages; }
        }

        /// <summary>
        /// These auto-properties raise no notification themselves; the methods below raise it by
        /// hand after setting them.
        /// </summary>
        public string SelectedTwainSource { get; set; }
        
        public string SelectedImage { get; set; }

        public AcquisitionOptionsViewModel AcquisitionOptions
        {
            get
            {
                return _acquisitionOptionsViewModel;
            }
        }

        void InquireTwainSources()
        {
            TwainSources = _twainServer.GetDataSources();
            RaisePropertyChanged("TwainSources");
            // An empty source list leaves the selection empty, which keeps AcquireImageCommand
            // disabled.
            SelectedTwainSource = TwainSources.Any() ? TwainSources.First() : string.Empty;
            RaisePropertyChanged("SelectedTwainSource");
        }

        void AcquireImage()
        {
            try
            {
                var paths = _twainServer.Acquire(SelectedTwainSource, GetMainWindowHandle(), _acquisitionOptions);
                // An acquisition that returns no files leaves the list and selection as they were.
                if (!paths.Any())
                {
                    return;
                }
                paths.ToList().ForEach(img =>
                {
                    var filename = Path.GetFileName(img);
                    // On a file name already in the map, Add throws, the catch below shows the
                    // message, and names added earlier in this batch stay in the list.
                    _scans.Add(filename, img);
                    _acquiredImages.Add(filename);
                });
                RaisePropertyChanged("AcquiredImages");
                // The last added file becomes the selection; after acquiring a.tif then b.tif,
                // b.tif is selected.
                SelectedImage = _acquiredImages.Last();
                RaisePropertyChanged("SelectedImage");
            }catch(Exception ex)
            {
                // Any failure from the server call, including the proxy's rescue exception, ends
                // here as an error dialog.
                MessageBox.Show(ex.Message, "Scan-Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void ShowDoubleClickedImage()
        {
            if (SelectedImage != null)
            {
                var foundPath = _scans[SelectedImage];
                // Process.Start with a file path opens it with the program the shell associates
                // with its type.
                Process.Start(foundPath);
            }
        }

        void SelectedTwainSourceChanged()
        {
            UpdateAquiredImagesOfSelectedSource(SelectedTwainSource);
        }

        private void UpdateAquiredImagesOfSelectedSource(string sourceName)
        {
            // The list is rebuilt from disk, so images shown for a previously selected source are
            // dropped.
            _acquiredImages.Clear();
            _scans.Clear();
            var path = _twainServer.GetTransferFolder(sourceName);
            if(Directory.Exists(path))
            {
                // Only files directly in the folder are listed; on Windows the three-letter
                // pattern also matches .tiff names.
                var fileList = Directory.EnumerateFiles(path, "*.tif").ToList();
                fileList.ForEach(filepath =>
                {
                    var filename = Path.GetFileName(filepath);
                    _acquiredImages.Add(filename);
                    _scans.Add(filename, filepath);
                });
            }
            RaisePropertyChanged("AcquiredImages");
        }

        private IntPtr GetMainWindowHandle()
        {
            // The scan request carries the main window's native handle, read through
            // WindowInteropHelper.
            return new WindowInteropHelper(App.Current.MainWindow).Handle;
        }
    }
}
