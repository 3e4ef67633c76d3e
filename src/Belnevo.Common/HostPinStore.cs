using System.Security.Cryptography;
using System.Text;

namespace Belnevo.Common;

public static class HostPinStore
{
    /// Onaltılık iki PIN'i harf büyüklüğüne bakmadan, sabit sürede karşılaştırır; boşsa false.
    public static bool PinEquals(string? expected, string? actual)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(actual)) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected.ToUpperInvariant()),
            Encoding.ASCII.GetBytes(actual.ToUpperInvariant()));
    }
}
