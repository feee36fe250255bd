/*
 * Splits a "host:port" server address. The last colon separates the port.
 */
using System.Globalization;

namespace TalleRia.InterActive.Internal
{
    public static class DataSyncHelper
    {
        public static string AddressWithoutPort(string address)
        {
            return address.Substring(0, address.LastIndexOf(':'));
        }

        /// <summary>
        /// Throws FormatException when the text after the colon is not a number.
        /// </summary>
        public static int Port(string address)
        {
            return int.Parse(address.Substring(address.LastIndexOf(':') + 1), CultureInfo.InvariantCulture);
        }
    }
}
