/*
 * Fault detail sent over the service, carrying a source's name and transfer folder.
 */
namespace Twain.Contracts
{
    using System.Runtime.Serialization;

    [DataContract]
    public class TwainSourceInRescueFault
    {
        [DataMember]
        public string TwainSourcename { get; set; }

        [DataMember]
        public string TransferFolder { get; set; }  
    }
}
