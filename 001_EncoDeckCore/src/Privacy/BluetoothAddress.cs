/*
 * Holds a Bluetooth address in the low 48 bits of a ulong. It renders the address as
 * colon-separated hex, as a masked form that keeps only the last two octets, or as a salted hash
 * pseudonym. ToString uses the masked form.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace EncoDeck.Core.Privacy;

public readonly record struct BluetoothAddress(ulong Value)
{
    public string ToFullString()
    {
        Span<char> buffer = stackalloc char[17];
        for (var i = 0; i < 6; i++)
        {
            // Octets are taken from the top down and bits above 48 are dropped; for example,
            // 0x1A2B3C4D5E6F gives "1A:2B:3C:4D:5E:6F".
            var octet = (byte)(Value >> ((5 - i) * 8));
            octet.TryFormat(buffer.Slice(i * 3, 2), out _, "X2", CultureInfo.InvariantCulture);
            if (i < 5)
            {
                buffer[i * 3 + 2] = ':';
            }
        }

        return new string(buffer);
    }

    public string ToRedactedString()
    {
        const string Prefix = "**:**:**:**:";
        var full = ToFullString();
        // Index 12 onward is the last five characters of the 17-character string, for example
        // "**:**:**:**:5E:6F".
        return Prefix + full[12..];
    }

    public string ToPseudonym(string salt)
    {
        // Stable, salted, non-reversible identifier.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(salt + "|" + Value.ToString(CultureInfo.InvariantCulture)));
        // Only the first 4 hash bytes are kept, giving 8 lower-case hex digits; the same salt and
        // address always produce the same pseudonym.
        return "dev-" + Convert.ToHexStringLower(hash.AsSpan(0, 4));
    }

    public override string ToString()
    {
        return ToRedactedString();
    }
}
