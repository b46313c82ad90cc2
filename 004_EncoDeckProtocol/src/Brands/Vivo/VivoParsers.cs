/*
 * Parses values out of the texts and payloads the vivo controller receives. The host address is
 * read from the Windows device id, whose form is "Bluetooth#Bluetooth" + the local adapter's
 * address + "-" + the device's address, each written as six colon-separated hex bytes.
 */
using System.Globalization;

namespace EncoDeck.Protocol.Brands.Vivo;

internal static class VivoParsers
{
    /// <summary>
    /// Reads the local adapter's address from a device id such as
    /// <c>Bluetooth#Bluetooth00:1a:7d:da:71:13-ac:12:34:56:78:9a</c>, giving the six bytes
    /// 00 1A 7D DA 71 13 in the order they are written. An id without that part returns false.
    /// </summary>
    public static bool TryParseHostAddress(string deviceId, out byte[] address)
    {
        address = [];
        var start = deviceId.LastIndexOf('#') + 1;
        var dash = deviceId.IndexOf('-', start);
        // The adapter's address is the 17 characters just before the '-' that separates it from
        // the device's address.
        if (dash - start < 17)
        {
            return false;
        }

        var text = deviceId.AsSpan(dash - 17, 17);
        var bytes = new byte[6];
        for (var i = 0; i < 6; i++)
        {
            if (i > 0 && text[i * 3 - 1] != ':'
                || !byte.TryParse(text.Slice(i * 3, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
            {
                return false;
            }
        }

        address = bytes;
        return true;
    }
}
