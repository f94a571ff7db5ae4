// Stand-in for NetTools.IPAddressRange (its package is not served here): Parse and TryParse of one address,
// "a.b.c.d/n" and "first-last", and the enumeration of every address in the range.
using System.Collections;
using System.Net;
using System.Numerics;

namespace NetTools
{
    /// <summary>
    /// Has only parsing and enumeration; the NetTools class also has public Begin and End
    /// properties.
    /// </summary>
    public class IPAddressRange : IEnumerable<IPAddress>
    {
        private readonly BigInteger _begin;
        private readonly BigInteger _end;
        private readonly int _length;

        private IPAddressRange(IPAddress begin, IPAddress end)
        {
            _length = begin.GetAddressBytes().Length;
            _begin = ToNumber(begin);
            _end = ToNumber(end);
            if (begin.AddressFamily != end.AddressFamily || _begin > _end)
            {
                throw new FormatException($"{begin}-{end} is not a range");
            }
        }

        public static IPAddressRange Parse(string text)
        {
            string[] parts = text.Trim().Split('-');
            if (parts.Length == 2)
            {
                return new IPAddressRange(IPAddress.Parse(parts[0].Trim()), IPAddress.Parse(parts[1].Trim()));
            }
            parts = text.Trim().Split('/');
            IPAddress address = IPAddress.Parse(parts[0]);
            if (parts.Length == 1)
            {
                return new IPAddressRange(address, address);
            }
            int bits = int.Parse(parts[1]);
            int length = address.GetAddressBytes().Length;
            int hostBits = length * 8 - bits;
            if (parts.Length > 2 || bits < 0 || hostBits < 0)
            {
                throw new FormatException($"{text} is not a range");
            }
            BigInteger hostMask = (BigInteger.One << hostBits) - 1;
            BigInteger begin = ToNumber(address) & ~hostMask;
            return new IPAddressRange(ToAddress(begin, length), ToAddress(begin | hostMask, length));
        }

        public static bool TryParse(string text, out IPAddressRange? range)
        {
            try
            {
                range = Parse(text);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                range = null;
                return false;
            }
        }

        public IEnumerator<IPAddress> GetEnumerator()
        {
            for (BigInteger n = _begin; n <= _end; n++)
            {
                yield return ToAddress(n, _length);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static BigInteger ToNumber(IPAddress address) => new BigInteger(address.GetAddressBytes(), isUnsigned: true, isBigEndian: true);

        private static IPAddress ToAddress(BigInteger number, int length)
        {
            byte[] bytes = number.ToByteArray(isUnsigned: true, isBigEndian: true);
            return new IPAddress(new byte[length - bytes.Length].Concat(bytes).ToArray());
        }
    }
}
