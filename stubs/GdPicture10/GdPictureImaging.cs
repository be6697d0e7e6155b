// Stand-in for the GdPicture10 imaging SDK and the TWAIN scanner behind it, neither of which can be had
// here: only the members that TwainServer calls. The sources are the names in the environment variable
// TWAIN_STANDIN_SOURCES, separated by ';'; an acquisition gives TWAIN_STANDIN_PAGES sheets (1 when unset),
// two images a sheet with duplex, each a plain white page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GdPicture10
{
    public enum TiffCompression
    {
        TiffCompressionNONE
    }

    /// <summary>
    /// The TWAIN states that TwainServer.Acquire reads: more images follow while transferring, none once
    /// the transfer is ready, and the source falls back to enabled after the last one.
    /// </summary>
    public enum TwainState
    {
        NoScan = 0,
        SourceEnabled = 5,
        Transferring = 6,
        TransferReady = 7
    }

    public class LicenseManager
    {
        /// <summary>
        /// The stand-in accepts no key.
        /// </summary>
        public bool RegisterKEY(string key)
        {
            return false;
        }
    }

    public class GdPictureImaging
    {
        private readonly Dictionary<int, Bitmap> _images = new Dictionary<int, Bitmap>();
        private int _lastImageId;
        private string _logFile;
        private string _openSource;
        private TwainState _state;
        private int _remainingImages;
        private bool _hideUI;
        private bool _modalUI;
        private bool _autoFeed;
        private bool _autoScan;
        private bool _duplex;

        public void TwainLogStart(string logFile)
        {
            _logFile = logFile;
        }

        public int TwainGetSourceCount(int windowHandle)
        {
            Log();
            return Sources().Length;
        }

        /// <summary>
        /// Source indexes are 1-based.
        /// </summary>
        public string TwainGetSourceName(int windowHandle, int sourceIndex)
        {
            Log(sourceIndex.ToString());
            return Sources()[sourceIndex - 1];
        }

        public bool TwainOpenSource(int windowHandle, string sourceName)
        {
            return TwainOpenSource(new IntPtr(windowHandle), sourceName);
        }

        public bool TwainOpenSource(IntPtr windowHandle, string sourceName)
        {
            Log(sourceName);
            _openSource = Sources().Contains(sourceName) ? sourceName : null;
            _state = TwainState.NoScan;
            return _openSource != null;
        }

        public bool TwainIsAvailable()
        {
            Log();
            return _openSource != null;
        }

        public void TwainCloseSource()
        {
            Log();
            _openSource = null;
            _state = TwainState.NoScan;
        }

        public void TwainCloseSourceManager(IntPtr windowHandle)
        {
            Log();
            _openSource = null;
            _state = TwainState.NoScan;
        }

        public void TwainSetHideUI(bool hideUI)
        {
            Log(hideUI.ToString());
            _hideUI = hideUI;
        }

        public void TwainSetModalUI(bool modalUI)
        {
            Log(modalUI.ToString());
            _modalUI = modalUI;
        }

        public bool TwainIsAutoFeedAvailable()
        {
            Log();
            return _openSource != null;
        }

        public void TwainSetAutoFeed(bool autoFeed)
        {
            Log(autoFeed.ToString());
            _autoFeed = autoFeed;
        }

        public bool TwainIsAutoScanAvailable()
        {
            Log();
            return _openSource != null;
        }

        public void TwainSetAutoScan(bool autoScan)
        {
            Log(autoScan.ToString());
            _autoScan = autoScan;
        }

        public void TwainEnableDuplex(bool duplex)
        {
            Log(duplex.ToString());
            _duplex = duplex;
        }

        /// <summary>
        /// Returns the id of the next page, or 0 once the acquisition has given all of its pages.
        /// </summary>
        public int TwainAcquireToGdPictureImage(IntPtr windowHandle)
        {
            Log();
            if (_openSource == null)
            {
                return 0;
            }
            if (_state == TwainState.NoScan)
            {
                int sheets;
                _remainingImages = (int.TryParse(Environment.GetEnvironmentVariable("TWAIN_STANDIN_PAGES"), out sheets) ? sheets : 1) * (_duplex ? 2 : 1);
            }
            if (_remainingImages <= 0)
            {
                _state = TwainState.SourceEnabled;
                return 0;
            }

            _remainingImages--;
            _state = _remainingImages > 0 ? TwainState.Transferring : TwainState.TransferReady;
            var page = new Bitmap(850, 1100);
            using (var graphics = Graphics.FromImage(page))
            {
                graphics.Clear(Color.White);
            }
            _images.Add(++_lastImageId, page);
            return _lastImageId;
        }

        public TwainState TwainGetState()
        {
            Log();
            return _state;
        }

        public void TiffSaveAsMultiPageFile(int imageId, string filePath, TiffCompression compression)
        {
            var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Compression, (long)EncoderValue.CompressionNone);
            _images[imageId].Save(filePath, ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Tiff.Guid), parameters);
        }

        /// <summary>
        /// The file is written whole by TiffSaveAsMultiPageFile, so nothing is left open.
        /// </summary>
        public void TiffCloseMultiPageFile(int imageId)
        {
        }

        public void ReleaseGdPictureImage(int imageId)
        {
            _images[imageId].Dispose();
            _images.Remove(imageId);
        }

        private static string[] Sources()
        {
            return (Environment.GetEnvironmentVariable("TWAIN_STANDIN_SOURCES") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void Log(string argument = "", [CallerMemberName] string call = null)
        {
            if (_logFile != null)
            {
                File.AppendAllText(_logFile, $"{DateTime.Now:O} {call}({argument}){Environment.NewLine}");
            }
        }
    }
}
