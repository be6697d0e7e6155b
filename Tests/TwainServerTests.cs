/*
 * Runs a real TwainServer behind TwainServiceFacade, with LoggerMock logging and the source list
 * taken from a process environment variable that the constructor sets. xUnit builds a new instance
 * for each test and disposes it afterwards, so every test gets a fresh facade and counter. Dispose
 * also clears the environment variables and deletes the image folder and the log. The tests check
 * source listing, transfer-folder confinement, status, TIFF output of an acquisition and how
 * failures reach the caller. A private ITwainServer that only throws shows how the facade turns a
 * rescue exception into a typed fault.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Logger;
using Twain.Contracts;
using Xunit;

namespace TwainTests
{
    /// <summary>
    /// Calls TwainServer behind the TwainServiceFacade, as Program joins them, with the GdPicture10 stand-in.
    /// </summary>
    public class TwainServerTests : IDisposable
    {
        /// <summary>
        /// The root the tests expect the server's transfer folders to lie under: AcquiredImages
        /// beside the entry assembly. Dispose deletes it, so no test sees files from an earlier
        /// one.
        /// </summary>
        private readonly string _imagesRoot = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "AcquiredImages");
        private readonly ILogger _logger = new LoggerMock();
        private readonly TwainServer.TwainServiceFacade _facade;
        /// <summary>
        /// Counts calls of the callback handed to the facade; the tests expect one increment per
        /// facade call, failed calls included.
        /// </summary>
        private int _finishedCalls;

        public TwainServerTests()
        {
            // The imaging library reads this variable at each call, and GetDataSources returns the
            // names in this order.
            Environment.SetEnvironmentVariable("TWAIN_STANDIN_SOURCES", "Flatbed;Feeder");
            // Joins a real TwainServer to the facade; the lambda is the finished-call callback.
            _facade = new TwainServer.TwainServiceFacade(() => _finishedCalls++, new TwainServer.TwainServer(_logger), _logger);
        }

        public void Dispose()
        {
            // Environment variables are process-wide, so both are cleared here; otherwise they
            // would leak into the next test.
            Environment.SetEnvironmentVariable("TWAIN_STANDIN_SOURCES", null);
            Environment.SetEnvironmentVariable("TWAIN_STANDIN_PAGES", null);
            if (Directory.Exists(_imagesRoot))
            {
                Directory.Delete(_imagesRoot, true);
            }
            // File.Delete does not throw when the file is absent, so this also works for tests
            // that never write the log.
            File.Delete("TWAIN.log");
        }

        [Fact]
        public void GetDataSources_ListsTheSourcesInOrder()
        {
            Assert.Equal(new[] { "Flatbed", "Feeder" }, _facade.GetDataSources());
            Assert.Equal(1, _finishedCalls);
        }

        [Fact]
        public void GetTransferFolder_LiesUnderAcquiredImagesAndRefusesANameThatClimbsOut()
        {
            Assert.Equal(Path.Combine(_imagesRoot, "Feeder"), _facade.GetTransferFolder("Feeder"));
            // A name with ".." and an absolute path would both resolve outside AcquiredImages, so
            // both must raise ArgumentException.
            Assert.Throws<ArgumentException>(() => _facade.GetTransferFolder(Path.Combine("..", "Feeder")));
            Assert.Throws<ArgumentException>(() => _facade.GetTransferFolder(Path.GetFullPath("Feeder")));
        }

        [Fact]
        public void GetStatus_IsOkForAListedSourceAndUnknownForAnother()
        {
            Assert.Equal(TwainSourceStatus.Ok, _facade.GetStatus("Feeder"));
            // An unlisted source yields Unknown rather than an exception.
            Assert.Equal(TwainSourceStatus.Unknown, _facade.GetStatus("Camera"));
        }

        [Fact]
        public void Acquire_SavesEveryPageOfEverySheetAsTiffInTheTransferFolder()
        {
            // Two sheets with duplex: 2 × 2 = 4 images, hence four distinct paths below.
            Environment.SetEnvironmentVariable("TWAIN_STANDIN_PAGES", "2");

            var paths = _facade.Acquire("Feeder", IntPtr.Zero, new AcquisitionOptions { Duplex = true });

            Assert.Equal(4, paths.Distinct().Count());
            foreach (var path in paths)
            {
                Assert.Equal(Path.Combine(_imagesRoot, "Feeder"), Path.GetDirectoryName(path));
                // The first four bytes must match the TIFF file header that the test expects.
                Assert.Equal(new byte[] { 0x49, 0x49, 0x2A, 0x00 }, File.ReadAllBytes(path).Take(4));
            }
        }

        [Fact]
        public void Acquire_WithAnUnlistedSourceFailsNamingItAndStillFinishesTheCall()
        {
            // Assert.Throws requires exactly System.Exception, not a subclass, and the message
            // must quote the source name.
            var error = Assert.Throws<Exception>(() => _facade.Acquire("Camera", IntPtr.Zero, new AcquisitionOptions()));

            Assert.Contains("'Camera'", error.Message);
            // With a modal UI the scan runs on its own thread; its failure still reaches the caller.
            Assert.ThrowsAny<Exception>(() => _facade.Acquire("Camera", IntPtr.Zero, new AcquisitionOptions { ModalUI = true }));
            // Both failing acquisitions still called the callback once each, and the facade no
            // longer reports an acquisition in progress.
            Assert.Equal(2, _finishedCalls);
            Assert.False(_facade.IsAcquiring);
        }

        [Fact]
        public void Acquire_TurnsARescueExceptionIntoATypedFault()
        {
            var facade = new TwainServer.TwainServiceFacade(() => _finishedCalls++, new RescuingTwainServer(), _logger);

            var fault = Assert.Throws<FaultException<TwainSourceInRescueFault>>(() => facade.Acquire("Feeder", IntPtr.Zero, new AcquisitionOptions()));

            // The fault detail carries the values exactly as thrown: "Feeder" and "Folder of
            // Feeder".
            Assert.Equal("Feeder", fault.Detail.TwainSourcename);
            Assert.Equal("Folder of Feeder", fault.Detail.TransferFolder);
            Assert.Equal(1, _finishedCalls);
        }

        /// <summary>
        /// Only Acquire is implemented; any other member throws NotSupportedException, so an
        /// unexpected call fails the test.
        /// </summary>
        private class RescuingTwainServer : ITwainServer
        {
            public string[] GetDataSources() => throw new NotSupportedException();

            public string GetTransferFolder(string twainSourceName) => throw new NotSupportedException();

            public TwainSourceStatus GetStatus(string twainSourceName) => throw new NotSupportedException();

            public string[] Acquire(string twainSourceName, IntPtr windowHandle, AcquisitionOptions acquisitionOptions)
            {
                throw new TwainSourceInRescueException(twainSourceName, "Folder of " + twainSourceName);
            }
        }
    }
}
