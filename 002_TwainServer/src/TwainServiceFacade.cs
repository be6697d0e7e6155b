/*
 * Wraps an ITwainServer implementation as the single WCF service instance and routes every
 * operation through Invoke. Invoke logs and rethrows any exception, then calls the finished
 * callback whether the call succeeded or failed. Acquire also raises IsAcquiring for the duration
 * of the scan. It converts a TwainSourceInRescueException into a typed fault that carries the
 * transfer folder and source name.
 */
using System;
using System.ServiceModel;
using Logger;
using Twain.Contracts;

namespace TwainServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class TwainServiceFacade : ITwainServer
    {
        private readonly Action _finished;
        private readonly ITwainServer _implementation;
        private readonly ILogger _logger;
        /// <summary>
        /// Read by Program's watchdog to delay shutdown while a scan is running.
        /// </summary>
        public bool IsAcquiring { get; private set; }

        public TwainServiceFacade(Action finished, ITwainServer implementation, ILogger logger)
        {
            _finished = finished;
            _implementation = implementation;
            _logger = logger;
        }

        public string[] GetDataSources()
        {
            return Invoke(() => _implementation.GetDataSources());
        }

        public string GetTransferFolder(string twainSourceName)
        {
            return Invoke(() => _implementation.GetTransferFolder(twainSourceName));
        }

        public TwainSourceStatus GetStatus(string twainSourceName)
        {
            return Invoke(() => _implementation.GetStatus(twainSourceName));
        }

        public string[] Acquire(string twainSourceName, IntPtr windowHandle, AcquisitionOptions acquisitionOptions)
        {
            return Invoke(() =>
            {
                try
                {
                    IsAcquiring = true;
                    return _implementation.Acquire(twainSourceName, windowHandle, acquisitionOptions);
                }
                catch (TwainSourceInRescueException ex)
                {
                    // A typed FaultException lets the WCF client receive the folder and source
                    // name; it still passes through Invoke's logging.
                    TwainSourceInRescueFault fault = new TwainSourceInRescueFault { TransferFolder = ex.TransferFolder, TwainSourcename = ex.TwainSourcename };
                    throw new FaultException<TwainSourceInRescueFault>(fault);
                }
                finally
                {
                    // Cleared before Invoke's finally runs the finished callback, so it is already
                    // false when shutdown starts.
                    IsAcquiring = false;
                }
            });
        }

        private T Invoke<T>(Func<T> del)
        {
            try
            {
                return del.Invoke();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
                throw;
            }
            finally
            {
                // Runs after every call, including failed ones; in Program this sets the close
                // event, so a single call ends the server.
                _finished.Invoke();
            }
        }
    }
}
