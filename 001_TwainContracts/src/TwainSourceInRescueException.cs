/*
 * Exception whose message reports that temporary data from an earlier acquisition remains in a
 * source's transfer folder; it keeps both values for callers to read.
 */
namespace Twain.Contracts
{
    using System;

    public class TwainSourceInRescueException : Exception
    {
        private readonly string _twainSourceName;
        private readonly string _transferFolder;

        public TwainSourceInRescueException(string twainSourceName, string transferFolder)
            : base(string.Format("Temporary data from previous acquisition for TWAIN source '{0}' exists in transfer folder {1}.", twainSourceName, transferFolder))
        {
            this._transferFolder = transferFolder;
            this._twainSourceName = twainSourceName;
        }

        /// <summary>
        /// Returns the source name given to the constructor; the lowercase spelling matches the
        /// fault contract's property of the same name.
        /// </summary>
        public string TwainSourcename
        {
            get
            {
                return this._twainSourceName;
            }
        }

        public string TransferFolder
        {
            get
            {
                return this._transferFolder;
            }
        }
    }
}
