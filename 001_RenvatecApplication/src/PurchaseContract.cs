/*
 * Validation helpers for purchase identifiers and credentials, plus the unpadded base64url
 * encoding that credential checks compare against.
 */
namespace Renvatec.Application;

public static class PurchaseContract
{
    public const string RefundPolicy80SevenDays = "refund_80_7d_v1";

    public static bool IsIdentifier(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Length <= 128 &&
               value.All(character => char.IsAsciiLetterOrDigit(character) ||
                                       character is '-' or '_');
    }

    public static bool IsCredential(string? value)
    {
        if (value is null) return false;
        // Accepts either 64 hex characters, or 43 base64url characters that decode to exactly 32
        // bytes.
        if (value.Length == 64 && value.All(Uri.IsHexDigit)) return true;
        if (value.Length != 43 || !value.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
        {
            return false;
        }

        try
        {
            // Appending one '=' restores the padding of 32 encoded bytes (44 base64 characters);
            // re-encoding and comparing rejects strings whose last character carries nonzero spare
            // bits.
            var bytes = Convert.FromBase64String(
                value.Replace('-', '+').Replace('_', '/') + "=");
            return bytes.Length == 32 && EncodeCredential(bytes) == value;
        }
        catch (FormatException) { return false; }
    }

    public static string EncodeCredential(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
