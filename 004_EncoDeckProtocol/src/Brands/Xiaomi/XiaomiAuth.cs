/*
 * Payload framing for the optional auth exchange. Either side sends a challenge laid out as a
 * cipher count byte followed by 16 bytes per cipher, and the other side answers in the same
 * layout with the challenge run through the auth cipher. The repository does not describe that
 * cipher, so GetEncryptedAuthCheckData throws NotSupportedException and VerifyAuthResponse never
 * accepts an answer; the controller then goes on without auth, as it does whenever the check
 * fails.
 */
using System.Security.Cryptography;

namespace EncoDeck.Protocol.Brands.Xiaomi;

public static class XiaomiAuth
{
    public const int BlockLength = 16;

    /// <summary>A fresh 16-byte random challenge for this round.</summary>
    public static byte[] CreateRandomFactor() => RandomNumberGenerator.GetBytes(BlockLength);

    public static byte[] BuildAuthCheckPayload(byte[] data, int ciphersPresentCount)
    {
        if (ciphersPresentCount is < 1 or > byte.MaxValue || data.Length != ciphersPresentCount * BlockLength)
            throw new ArgumentOutOfRangeException(nameof(data));
        return [(byte)ciphersPresentCount, .. data];
    }

    /// <summary>
    /// Accepts a count of at least one with that many 16-byte blocks; the first block is the
    /// answer.
    /// </summary>
    public static bool TryParseAuthCheckResponse(byte[] payload, out int ciphersPresentCount, out byte[] response)
    {
        ciphersPresentCount = payload.Length > 0 ? payload[0] : 0;
        response = [];
        if (ciphersPresentCount < 1 || payload.Length != 1 + ciphersPresentCount * BlockLength)
            return false;
        response = payload[1..(1 + BlockLength)];
        return true;
    }

    /// <summary>The auth cipher applied to one 16-byte challenge.</summary>
    public static byte[] GetEncryptedAuthCheckData(ReadOnlySpan<byte> challenge)
    {
        if (challenge.Length != BlockLength)
            throw new ArgumentOutOfRangeException(nameof(challenge));
        throw new NotSupportedException("The Xiaomi auth cipher is not described in this repository.");
    }

    /// <summary>
    /// The earbuds' answer must equal our challenge run through the same cipher. Without the
    /// cipher no answer verifies.
    /// </summary>
    public static bool VerifyAuthResponse(byte[] random, byte[] response)
    {
        try
        {
            return CryptographicOperations.FixedTimeEquals(GetEncryptedAuthCheckData(random), response);
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }
}
