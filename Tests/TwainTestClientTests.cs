/*
 * Tests the test client without a running server. One group exercises the view model's commands
 * and the change notifications of its acquisition options. The other checks that the server proxy
 * fails clearly and reports Unknown status when its server executable cannot be found.
 */
using System;
using System.Collections.Generic;
using Twain.Contracts;
using TwainTestClient;
using Xunit;

namespace TwainTests
{
    public class TwainTestClientTests
    {
        [Fact]
        public void ToggleOptionsCommand_ShowsAndHidesTheOptions()
        {
            var viewModel = new MainWindowViewModel();

            viewModel.ToggleOptionsCommand.Execute(null);
            Assert.True(viewModel.ShowOptions);
            Assert.Equal("Hide Options", viewModel.ShowOptionButtonText);

            viewModel.ToggleOptionsCommand.Execute(null);
            Assert.False(viewModel.ShowOptions);
            Assert.Equal("Show Options", viewModel.ShowOptionButtonText);
        }

        [Fact]
        public void AcquireImageCommand_RefusesToRunWhileNoSourceIsChosen()
        {
            var viewModel = new MainWindowViewModel();

            Assert.False(viewModel.AcquireImageCommand.CanExecute(null));
            // Execute guards itself: calling it with no source chosen throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => viewModel.AcquireImageCommand.Execute(null));
        }

        [Fact]
        public void AcquisitionOptions_RaisePropertyChangedOnlyForAChangedValue()
        {
            var options = new MainWindowViewModel().AcquisitionOptions;
            var changed = new List<string>();
            options.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            options.Duplex = true;
            // Assigning the same value again must not raise a second notification.
            options.Duplex = true;
            // HideUI is assigned too, yet the expected list below holds no HideUI entry.
            options.HideUI = true;

            Assert.Equal(new[] { "Duplex" }, changed);
            Assert.True(options.Duplex);
        }

        [Fact]
        public void TwainServerProxy_WithoutTheServerExecutableFailsAndReportsStatusUnknown()
        {
            var processExe = TwainServerProxy.ProcessExe;
            // ProcessExe is static and shared by every proxy, so the real value is saved and
            // restored in finally.
            TwainServerProxy.ProcessExe = "MissingTwainServer.exe";
            try
            {
                var proxy = new TwainServerProxy();

                var error = Assert.Throws<Exception>(() => proxy.GetDataSources());
                Assert.StartsWith("Twain server process executable not found: ", error.Message);
                // After the failed start, GetStatus reports Unknown instead of throwing.
                Assert.Equal(TwainSourceStatus.Unknown, proxy.GetStatus("Feeder"));
            }
            finally
            {
                TwainServerProxy.ProcessExe = processExe;
            }
        }
    }
}
