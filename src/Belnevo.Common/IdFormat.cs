namespace Belnevo.Common;

/// Cihaz ID'sinin biçimi.
public static class IdFormat
{
    /// Yalnız rakamları bırakır; null "" olur.
    public static string Normalize(string? id) =>
        id is null ? "" : string.Concat(id.Where(char.IsAsciiDigit));

    /// 9 haneli ID "123 456 789" olarak gösterilir.
    public static string Pretty(string id) =>
        id.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;
}
