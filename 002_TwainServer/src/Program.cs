/*
 * Hosts a WCF service for TWAIN scanning in a child process that a parent starts with two
 * arguments: the parent's process id and an endpoint suffix. Main builds a Program, whose Run
 * opens a service host around a single TwainServiceFacade, writes a start marker to standard
 * output, and then blocks on an event. That event is set either by the facade once a service call
 * completes, or by a background watchdog that notices the parent process is gone. Shutdown then
 * stops the watchdog loop and closes the host. It also records that the stop happened, so the
 * watchdog does not force an exit.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Logger;
using Twain.Contracts;
using MessageBox = System.Windows.MessageBox;

namespace TwainServer
{
    internal class Program : System.Windows.Application
    {
        /// <summary>
        /// Flags for the Win32 SetErrorMode call in the static constructor; they combine with
        /// bitwise OR.
        /// </summary>
        [Flags]
        internal enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        internal static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            internal static extern ErrorModes SetErrorMode(ErrorModes mode);
        }

        /// <summary>
        /// Shared by every instance and by the unhandled-exception handler; it is assigned in the
        /// static constructor, which runs before Main uses it.
        /// </summary>
        private static readonly ILogger Logger;

        private readonly string _processId;
        private readonly string _endpointSuffix;
        /// <summary>
        /// Releases Run from its wait; it is auto-reset, so each Set frees one waiter.
        /// </summary>
        private readonly AutoResetEvent _closeProcessEvent;

        private TwainServiceFacade _twainServiceFacade;
        /// <summary>
        /// Becomes true only at the very end of Run; the watchdog reads it to decide whether to
        /// force an exit.
        /// </summary>
        private bool _hasStopped;
        private static void Main(string[] args)
        {
            Logger.Info("Twain server process starting up.");

            // Any argument count other than two logs an error, and Main returns without starting
            // the server.
            if (args.Length != 2)
            {
                Logger.Error("Twain server process: Parent process id and endpoint suffix must be specified. Shutting down.");
            }
            else
            {
                try
                {
                    new Program(args[0], args[1]).Run();
                }
                catch (Exception e)
                {
                    // Exceptions from construction or from Run are logged here, so the process
                    // ends normally instead of crashing.
                    Logger.Error("Error in application: ", e);
                }
            }
        }

        static Program()
        {
            // SetErrorMode returns the previous mode, so the inner call reads the current flags
            // and the outer call adds the three flags to them instead of replacing them. This
            // keeps system error dialogs from blocking an unattended process.
            NativeMethods.SetErrorMode(NativeMethods.SetErrorMode(ErrorModes.SYSTEM_DEFAULT) | ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_FAILCRITICALERRORS | ErrorModes.SEM_NOOPENFILEERRORBOX);
            Logger = new LoggerMock();

            // Logs exceptions that escape any thread; the object may not be an Exception, so the
            // handler falls back to logging only its text.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var exception = e.ExceptionObject as Exception;
                var message = "AppDomain unhandled exception: " + e.ExceptionObject;

                if (exception != null)
                {
                    Logger.Error(message, exception);

                }
                else
                {
                    Logger.Error(message);
                }
            };
        }
        /// <summary>
        /// Cleared by Run before the host closes, which ends the watchdog loop.
        /// </summary>
        private bool _isRunning = true;

        public Program(string processId, string endpointSuffix)
        {
            StartupUri = new Uri("MainWindows.xaml", UriKind.Relative);
            Logger.Info($"ProcessId: {processId}");
            Logger.Info($"Endpoint Suffix: {endpointSuffix}");

            _processId = processId;
            _endpointSuffix = endpointSuffix;
            _closeProcessEvent = new AutoResetEvent(false);
        }

        private void Run()
        {
            // Captured by the finished callback and used only in the shutdown log line.
            bool serviceCallFinished = false;
            // The callback fires after each serviced call ends, so the first completed call
            // releases Run's wait and starts shutdown.
            _twainServiceFacade = new TwainServiceFacade
                (
                    () =>
                    {
                        serviceCallFinished = true;
                        _closeProcessEvent.Set();
                    },
                    new TwainServer(Logger),
                    Logger
                );

            Logger.Info("Watchdog is starting...");
            // A background thread, so it does not keep the process alive once Run returns and Main
            // exits.
            var waitingForParentClosingThread = new Thread(WatchdogProc)
            {
                IsBackground = true,
                
            };
            waitingForParentClosingThread.Start();

            Logger.Info("Service host is starting...");
            // Passing an existing instance to ServiceHost requires InstanceContextMode.Single,
            // which the facade declares.
            var serviceHost = new ServiceHost(_twainServiceFacade);
            serviceHost.AddServiceEndpoint(typeof(ITwainServer), ServiceHelper.CreateBinding(), Constants.GetAddress(_endpointSuffix));

            // Sends server exception details to the client inside faults.
            serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            serviceHost.Closing += (s, e) => Logger.Info("Host closing.");
            serviceHost.Closed += (s, e) => Logger.Info("Host closed.");


            serviceHost.Open();

            // Written only after Open, so the parent sees the marker only once the endpoint
            // accepts calls.
            Console.WriteLine(Constants.ProcessStartedIndicator);

            Logger.Info("Twain server process started up (host opened, indication signal sent to the parent process).");
            // Blocks until a service call finishes or the watchdog finds the parent gone.
            _closeProcessEvent.WaitOne();

            Logger.Info($"Twain server process shutting down. Service call finished: {serviceCallFinished}");

            _isRunning = false;

            // Waits up to five seconds for the host to finish closing.
            serviceHost.Close(TimeSpan.FromSeconds(5));

            Logger.Info("Twain server process shutdown finished.");
            // Tells the watchdog the graceful path completed, so it skips Environment.Exit.
            _hasStopped = true;
        }

        /// <summary>
        /// Every 250 ms, checks whether the parent is still running by comparing process ids as
        /// text. Because the match is textual, an argument such as "0042" never equals "42", and
        /// the server would treat the parent as gone on the first poll.
        /// </summary>
        private void WatchdogProc()
        {
            while (_isRunning)
            {
                try
                {
                    var processes = Process.GetProcesses();
                    if (!processes.Any(it => it.Id.ToString() == _processId))
                    {
                        Logger.Warn("Twain server process detected that parent process stopped (ParentProcessId: " + _processId + "). Shutting down...");

                        // If the parent vanishes during a scan, waits up to five minutes for the
                        // acquisition to end, checking every five seconds (about 60 checks),
                        // before shutting down anyway.
                        if (_twainServiceFacade.IsAcquiring)
                        {
                            var startTime = DateTime.Now;
                            while ((DateTime.Now - startTime).TotalMinutes < 5)
                            {
                                if (_twainServiceFacade.IsAcquiring)
                                {
                                    Logger.Warn("Detected that the host process has shut down, but we are still acquiring...");
                                    Thread.Sleep(5 * 1000);
                                }
                                else
                                {
                                    Logger.Info("Acquisition has finished.");
                                    break;
                                }
                            }
                        }
                        // Releases Run even if an acquisition is still running after the
                        // five-minute limit.
                        _closeProcessEvent.Set();

                        Thread.Sleep(TimeSpan.FromSeconds(10)); //Wait for .net/wcf to gracefully close the process

                        // If Run has not reached its end after the ten-second wait, the process
                        // ends with exit code -1.
                        if (!_hasStopped)
                        {
                            Logger.Error("Shutdown was not successful. Terminating now!");
                            Environment.Exit(-1);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and polling continues, so one failed process listing does
                    // not stop the watchdog.
                    Logger.Error("Error in WatchdogProc: ", e);
                }
                Thread.Sleep(TimeSpan.FromMilliseconds(250));
            }
        }
    }
}
