/*
 * Holds a shared marker string and builds a local named-pipe address by appending a caller-given
 * suffix.
 */
namespace Twain.Contracts
{
    public static class Constants
    {
        public const string ProcessStartedIndicator = "started";

        public static string GetAddress(string endpointSuffix)
        {
            return "net.pipe://localhost/EvvovikTwainServer_" + endpointSuffix;
        }
    }
}
