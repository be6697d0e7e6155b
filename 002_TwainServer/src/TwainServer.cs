/*
 * Performs TWAIN scanning through the GdPicture imaging library: listing sources, checking a
 * source's status, and acquiring pages to TIFF files under an AcquiredImages folder beside the
 * entry executable. One GdPictureImaging object, created and licensed in the constructor, is
 * shared by every operation. Acquire builds a scan routine that validates and creates the
 * per-source folder, opens and configures the source, and saves each transferred image to a
 * uniquely named file. The routine closes the source and source manager in a finally block. With a
 * modal UI, it runs on a separate STA thread that owns a hidden window, whose handle is passed to
 * the source.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Interop;
using GdPicture10;
using Logger;
using Twain.Contracts;

namespace TwainServer
{
    public class TwainServer : ITwainServer
    {
        private readonly GdPictureImaging _gdPictureImaging;

        public TwainServer(ILogger logger)
        {
            var licenseManager = new LicenseManager();
            licenseManager.RegisterKEY("YOUR-GDPICTURE-LICENSE-KEY-1");
            licenseManager.RegisterKEY("YOUR-GDPICTURE-LICENSE-KEY-2");

            _gdPictureImaging = new GdPictureImaging();
            _gdPictureImaging.TwainLogStart("TWAIN.log");
        }

        public string[] GetDataSources()
        {
            var twainSourceNames = new Collection<string>();
            var sourceCount = _gdPictureImaging.TwainGetSourceCount(0);
            // Source indices run from 1 to the count inclusive; a count of zero yields an empty
            // array.
            for (var sourceIndex = 1; sourceIndex <= sourceCount; sourceIndex++)
            {
                var twainSourceName = _gdPictureImaging.TwainGetSourceName(0, sourceIndex);
                twainSourceNames.Add(twainSourceName);
            }
            return twainSourceNames.ToArray();
        }

        public string GetTransferFolder(string twainSourceName)
        {
            var entryFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The source name, with invalid path characters stripped, becomes a subfolder of
            // AcquiredImages beside the entry assembly.
            var transferFolder = Path.Combine(entryFolder, "AcquiredImages", CleanFolderName(twainSourceName));
            // The root gets exactly one trailing separator, so a sibling such as AcquiredImagesX
            // cannot pass the prefix test.
            var imagesRoot = Path.GetFullPath(Path.Combine(entryFolder, "AcquiredImages")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rejects names that resolve outside the root, compared case-insensitively. For
            // example, ".." resolves to the executable's folder, and an empty name resolves to the
            // root itself without a trailing separator, so both throw.
            if (!Path.GetFullPath(transferFolder).StartsWith(imagesRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Invalid TWAIN source name '{twainSourceName}'", nameof(twainSourceName));
            }
            return transferFolder;
        }

        public TwainSourceStatus GetStatus(string twainSourceName)
        {
            var status = TwainSourceStatus.Unknown;
            try
            {
                _gdPictureImaging.TwainOpenSource(0, twainSourceName);
                // Available maps to Ok, unavailable to Unknown, and any exception to Error.
                status = _gdPictureImaging.TwainIsAvailable() ? TwainSourceStatus.Ok : TwainSourceStatus.Unknown;
            }
            catch (Exception)
            {
                status = TwainSourceStatus.Error;
            }
            finally
            {
                // Runs even when opening threw, so a status check leaves no source open.
                _gdPictureImaging.TwainCloseSource();
            }

            return status;
        }

        public string[] Acquire(string twainSourceName, IntPtr windowHandle, AcquisitionOptions acquisitionOptions)
        {
            var acquiredFilePaths = new Collection<string>();

            Action<IntPtr> scanAction = handle =>
            {
                // Validates the name and creates its folder before the source opens. A bad name
                // throws ArgumentException here without the wrapping applied below, as does the
                // open failure.
                PrepareTransferFolder(twainSourceName);

                if (!_gdPictureImaging.TwainOpenSource(handle, twainSourceName))
                {
                    throw new Exception($"Can't open TWAIN source '{twainSourceName}'");
                }

                try
                {
                    _gdPictureImaging.TwainSetHideUI(acquisitionOptions.HideUI);
                    _gdPictureImaging.TwainSetModalUI(acquisitionOptions.ModalUI);
                    // Auto feed and auto scan are enabled only when requested and reported
                    // available by the source.
                    _gdPictureImaging.TwainSetAutoFeed(_gdPictureImaging.TwainIsAutoFeedAvailable() && acquisitionOptions.AutoFeed);
                    _gdPictureImaging.TwainSetAutoScan(_gdPictureImaging.TwainIsAutoScanAvailable() && acquisitionOptions.AutoScan);
                    _gdPictureImaging.TwainEnableDuplex(acquisitionOptions.Duplex);

                    // One GUID per Acquire call; combined with each image id, it gives every saved
                    // page a distinct file name.
                    var scanGuid = Guid.NewGuid();
                    var imageId = int.MinValue;
                    // A do-while loop, so at least one transfer is attempted before the state is
                    // checked.
                    do
                    {
                        imageId = _gdPictureImaging.TwainAcquireToGdPictureImage(handle);
                        // A zero id is skipped: nothing is saved or recorded, and the loop still
                        // checks the state.
                        if (imageId != 0)
                        {
                            string transferFilePath = GetTransferFilePath(twainSourceName, imageId, scanGuid);
                            // Each page is written uncompressed to its own TIFF, then closed and
                            // released before the next transfer.
                            _gdPictureImaging.TiffSaveAsMultiPageFile(imageId, transferFilePath, TiffCompression.TiffCompressionNONE);
                            _gdPictureImaging.TiffCloseMultiPageFile(imageId);
                            _gdPictureImaging.ReleaseGdPictureImage(imageId);
                            acquiredFilePaths.Add(transferFilePath);
                        }
                    }
                    while ((int)_gdPictureImaging.TwainGetState() > 5);
                    // 0 = no scan has been done, 5 = source is enabled, but user interface is not yet displayed, 6 = transferring image (grab can be called) , 7 = transfer ready (end of content, no more images are available)
                    // https://www.gdpicture.com/gdpicture.net/classGdPicture_1_1IGdPictureImaging.html#ab08e35d8cf6b6f993d306ec1865242a4
                }
                catch (Exception ex)
                {
                    // Errors inside the scan are wrapped with the source name, and the original is
                    // kept as the inner exception.
                    throw new Exception($"Acquisition with TWAIN source '{twainSourceName}' failed with error: {ex.Message} ", ex);
                }
                finally
                {
                    _gdPictureImaging.TwainCloseSource();
                    // Closing the source manager with the same handle ends the TWAIN session after
                    // each Acquire.
                    _gdPictureImaging.TwainCloseSourceManager(handle);
                }
            };

            // With a modal UI, the scan needs an owner window, and WPF windows must be created on
            // an STA thread. So the scan runs on a new STA thread that creates a hidden window,
            // and Join blocks the service call until the scan ends.
            if (acquisitionOptions.ModalUI)
            {
                // A failure on the scan thread is kept and thrown again here, as one left unhandled
                // on that thread would end the server process instead of reaching the caller.
                ExceptionDispatchInfo scanError = null;
                var th = new System.Threading.Thread(() =>
                {
                    try
                    {
                        scanAction(GetHiddenWindowHandle(windowHandle));
                    }
                    catch (Exception ex)
                    {
                        scanError = ExceptionDispatchInfo.Capture(ex);
                    }
                });
                th.SetApartmentState(System.Threading.ApartmentState.STA);

                th.Start();
                th.Join();
                // Throw rethrows the captured exception with its original stack trace.
                scanError?.Throw();
            }
            else
            {
                // Without a modal UI, the scan runs on the calling thread with no owner window.
                scanAction(IntPtr.Zero);
            }

            // Reached only on success; after a failure, files already saved stay on disk, but
            // their paths are not returned.
            return acquiredFilePaths.ToArray();
        }

        private void PrepareTransferFolder(string twainSourceName)
        {
            var transferFolder = GetTransferFolder(twainSourceName);
            if (!Directory.Exists(transferFolder))
            {
                Directory.CreateDirectory(transferFolder);
            }
        }

        private string GetTransferFilePath(string twainSourceName, int imageId, Guid scanGuid)
        {
            // For image id 7 this yields a name like "TWAIN Scan(<guid>_7).tif"; the folder is
            // validated again on every call.
            return Path.Combine(GetTransferFolder(twainSourceName), $"TWAIN Scan({scanGuid}_{imageId}).tif");
        }

        public static string CleanFolderName(string folderName)
        {
            // Strips only the characters in GetInvalidPathChars, so "Scan<1>" becomes "Scan1".
            // Separators such as \ survive, so GetTransferFolder's prefix check must catch names
            // that escape the root. A null name throws from Where.
            return new string(folderName.Where(c => !Path.GetInvalidPathChars().Contains(c)).ToArray());
        }

        private IntPtr GetHiddenWindowHandle(IntPtr parentWindowHandle)
        {
            // Positioned at Left 15000, normally off screen, with no taskbar entry and no
            // activation, so it serves only as an owner handle.
            var w = new Window
            {
                WindowState = WindowState.Normal,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Top = 0,
                Left = 15000,
                ShowInTaskbar = false,
                ShowActivated = false
            };

            // Captures w, so this handler is kept apart from the class's other lambdas, which then
            // run without WPF (under Mono, for one).
            w.Loaded += (s, e) => w.Visibility = Visibility.Hidden;

            // Makes the caller's window the owner; Show creates the native window whose handle is
            // returned.
            var windowHelper = new WindowInteropHelper(w) { Owner = parentWindowHandle };
            w.Show();
            return windowHelper.Handle;
        }
    }
}
