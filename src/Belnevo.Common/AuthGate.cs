/*
 * Rates a host secret as weak or strong from only its length and how many distinct characters it
 * contains.
 */
namespace Belnevo.Common;

public enum HostSecretStrength
{
    Weak,
    Strong,
}

public static class AuthGate
{
    public const int MinSecretLength = 16;
    public const int MinDistinctChars = 6;

    /// Boş, 16 karakterden kısa ya da 6'dan az farklı karakterli sır zayıftır.
    public static HostSecretStrength HostSecretStrength(string? secret)
    {
        if (string.IsNullOrWhiteSpace(secret) || secret.Length < MinSecretLength) return Common.HostSecretStrength.Weak;
        // Example: "abcabcabcabcabcab" is 17 characters long but has only 3 distinct ones, so it
        // is Weak.
        return secret.Distinct().Count() < MinDistinctChars ? Common.HostSecretStrength.Weak : Common.HostSecretStrength.Strong;
    }
}
