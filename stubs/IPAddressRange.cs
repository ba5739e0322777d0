// Stand-in for the IPAddressRange NuGet package (namespace NetTools), which is not served here.
using System.Net;

namespace NetTools
{
    public class IPAddressRange
    {
        private readonly byte[] begin;
        private readonly byte[] end;

        private IPAddressRange(IPAddress begin, IPAddress end)
        {
            this.begin = begin.GetAddressBytes();
            this.end = end.GetAddressBytes();
        }

        /// <summary>Parses "min - max".</summary>
        public static IPAddressRange Parse(string ipRangeString)
        {
            var parts = ipRangeString.Split('-');
            return new IPAddressRange(IPAddress.Parse(parts[0].Trim()), IPAddress.Parse(parts[1].Trim()));
        }

        /// <summary>Compares the address with both ends byte by byte, most significant first.</summary>
        public bool Contains(IPAddress ipaddress)
        {
            var address = ipaddress.GetAddressBytes();
            return address.Length == begin.Length && Compare(begin, address) <= 0 && Compare(address, end) <= 0;
        }

        private static int Compare(byte[] left, byte[] right)
        {
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return left[i].CompareTo(right[i]);
                }
            }
            return 0;
        }
    }
}
