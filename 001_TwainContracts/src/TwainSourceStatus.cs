namespace Twain.Contracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Member order and names are part of the contract; adding or renaming a value needs both sides
    /// updated.
    /// </summary>
    [DataContract]
    public enum TwainSourceStatus
    {
        /// <summary>
        /// Ready to acquire
        /// </summary>
        [EnumMember]
        Ok,

        /// <summary>
        /// Unrecoverable error, must restart
        /// </summary>
        [EnumMember]
        Error,

        /// <summary>
        /// Acquisition already in progress
        /// </summary>
        [EnumMember]
        Busy,

        /// <summary>
        /// Unexpected acquisition result was found
        /// </summary>
        [EnumMember]
        Rescue,

        /// <summary>
        /// Unknown or inconsistent state
        /// </summary>
        [EnumMember]
        Unknown
    }
}
