/*
 * Implements the TWAIN server contract on the client side by forwarding each call over WCF to a
 * freshly started server child process. Every call runs through Invoke, which starts a process
 * with a unique endpoint suffix, waits for its start signal, opens a channel to that endpoint,
 * makes the single call and closes the factory. Status and acquisition calls are serialized per
 * proxy instance by a lock; source and folder queries are not. Status errors become Unknown, and a
 * rescue fault on acquisition becomes a TwainSourceInRescueException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Logger;
using Twain.Contracts;

namespace TwainTestClient
{
    public class TwainServerProxy : ITwainServer
    {
        public static string ProcessExe = "TwainServer.exe";

        /// <summary>
        /// The counter is static, so suffixes stay unique across all proxies in this process: the
        /// first call gets "0", the next "1".
        /// </summary>
        private static readonly object _processCountLock = new object();
        /// <summary>
        /// Per instance, so two proxies do not wait for each other.
        /// </summary>
        private readonly object _perDeviceLock = new object();
        private static int _processCount = 0;
        private readonly ILogger _logger;

        public TwainServerProxy()
        {
            _logger = new LoggerMock();
        }

        public string[] GetDataSources()
        {
            return Invoke(proxy => proxy.GetDataSources(), false);
        }

        public string GetTransferFolder(string twainSourceName)
        {
            return Invoke(proxy => proxy.GetTransferFolder(twainSourceName), false);
        }

        public TwainSourceStatus GetStatus(string twainSourceName)
        {
            try
            {
                return Invoke(proxy => proxy.GetStatus(twainSourceName));
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as Unknown instead of being thrown.
                _logger.Error(string.Format("Get state of TWAIN source '{0}' failed.", twainSourceName), ex);
                return TwainSourceStatus.Unknown;
            }
        }

        public string[] Acquire(string twainSourceName, IntPtr windowHandle, AcquisitionOptions acquisitionOptions)
        {
            try
            {
                return Invoke(proxy => proxy.Acquire(twainSourceName, windowHandle, acquisitionOptions));
            }
            catch (FaultException<TwainSourceInRescueFault> ex)
            {
                // The fault's source name and transfer folder are carried into a local exception
                // type.
                throw new TwainSourceInRescueException(ex.Detail.TwainSourcename, ex.Detail.TransferFolder);
            }
        }

        private T Invoke<T>(Func<ITwainServer, T> del, bool useDeviceLock = true)
        {
            ChannelFactory<ITwainServer> channelFactory = null;
            try
            {
                // Locked calls wait for one another, including a child startup that can take up to
                // the timeout.
                if (useDeviceLock)
                    Monitor.Enter(_perDeviceLock);

                string subProcEndpointSuffix;

                StartProcess(out subProcEndpointSuffix);
                channelFactory = new ChannelFactory<ITwainServer>(CreateServiceEndpoint<ITwainServer>(subProcEndpointSuffix));
                var proxy = channelFactory.CreateChannel();

                var result = del(proxy);

                channelFactory.Close();

                return result;
            }
            finally
            {
                if (useDeviceLock)
                    Monitor.Exit(_perDeviceLock);

                // Abort does nothing after a successful Close, and releases the factory when the
                // call threw.
                channelFactory?.Abort();
            }
        }

        private static ServiceEndpoint CreateServiceEndpoint<T>(string endpointSuffix)
        {
            return new ServiceEndpoint(
                    ContractDescription.GetContract(typeof(T)),
                    ServiceHelper.CreateBinding(),
                    new EndpointAddress(new Uri(Twain.Contracts.Constants.GetAddress(endpointSuffix))));
        }

        private static void StartProcess(out string endpointSuffix)
        {
            var twainServerDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var startFileName = Path.Combine(twainServerDir, ProcessExe);

            if (!File.Exists(startFileName))
                throw new Exception("Twain server process executable not found: " + startFileName);

            lock (_processCountLock)
            {
                // The suffix is read and the counter advanced under one lock, so concurrent calls
                // never share an endpoint.
                endpointSuffix = _processCount.ToString();
                ++_processCount;
            }

            // Output is redirected so the child's output can be read as its start signal; the
            // arguments pass this process's id and the endpoint suffix.
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {

                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = false,
                    ErrorDialog = false,
                    FileName = startFileName,
                    Arguments = Process.GetCurrentProcess().Id + " " + endpointSuffix,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };

            var evt = new AutoResetEvent(false);
            var childProcessSignal = string.Empty;

            proc.OutputDataReceived += (s, e) =>
            {
                // Each output line stores itself and sets the event; a child that exits without
                // printing still wakes the wait with null data and fails the signal check.
                childProcessSignal = e.Data;
                evt.Set();
            };

            proc.Start();
            proc.BeginOutputReadLine();

            // Blocks the calling thread for up to 25 seconds.
            var started = evt.WaitOne(Constants.ChildProcessStartupTimeout);

            // A child that did not signal its start is stopped, so it is not left running with no
            // reference.
            if ((!started || childProcessSignal != Twain.Contracts.Constants.ProcessStartedIndicator) && !proc.HasExited)
                proc.Kill();

            // Timeout and wrong signal throw separate messages, and the second includes the
            // received text.
            if (!started)
                throw new Exception("The twain child process did not start.");

            if (childProcessSignal != Twain.Contracts.Constants.ProcessStartedIndicator)
                throw new Exception("The twain child process signal was unexpected: " + childProcessSignal);
        }
    }
}
