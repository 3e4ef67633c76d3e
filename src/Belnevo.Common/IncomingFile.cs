using System.IO;
using System.Security.Cryptography;

namespace Belnevo.Common;

/// Gelen bir dosyayı diske yazan, SHA-256 ile doğrulayan ve tamamlanmamış ya da
/// doğrulanmamış çıktıyı silen yazıcı.
public sealed class IncomingFile : IDisposable
{
    FileStream? _fs;
    IncrementalHash? _hash;
    string _path = "";
    int _id;
    long _size, _got;
    bool _complete;

    /// Aktif iş var mı?
    public bool Active => _fs is not null;

    /// <summary>
    /// Returns false while a transfer is open, and truncates any file already at the path. The size
    /// given here is the exact byte count that Finish will require.
    /// </summary>
    public bool Start(int id, long size, string path)
    {
        if (_fs is not null) return false; // bir anda tek iş
        _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        _id = id; _size = size; _got = 0; _path = path; _complete = false;
        return true;
    }

    /// `false`: parça kabul edilmedi (başka iş, bitmiş iş ya da boyut taşması).
    public bool Write(int id, ReadOnlySpan<byte> data)
    {
        if (_fs is null || id != _id || _complete) return false;
        // Going past the declared size deletes the partial file and ends the transfer, so later
        // chunks with the same id are refused too.
        if (_got + data.Length > _size) { Abort(); return false; } // korkuluk: sessizce büyüyüp diski doldurma
        _fs.Write(data);
        _hash?.AppendData(data);
        _got += data.Length;
        return true;
    }

    /// Tamamlanmamış ve DOĞRULANMAMIŞ dosya asla kabul edilmez; başarısızlıkta dosya
    /// silinir. Dönüş: doğrulanmış ve tam dosyanın yolu; yoksa `null`.
    public string? Finish(int id, byte[]? expectedSha256, out bool hashVerified)
    {
        hashVerified = false;
        if (_fs is null || id != _id) return null;
        // The hash is compared only when exactly size bytes arrived and a 32-byte digest was
        // given. A zero-size file still compares the hash of empty input.
        bool hashOk = _got == _size && expectedSha256 is { Length: 32 };
        if (hashOk)
        {
            byte[] actual = _hash?.GetHashAndReset() ?? [];
            hashOk = actual.Length == 32 && CryptographicOperations.FixedTimeEquals(actual, expectedSha256!);
            hashVerified = hashOk;
        }
        string path = _path;
        _complete = hashOk;
        Close(!hashOk);
        return hashOk ? path : null;
    }

    /// Erken iptal ve hata kolunda geçici dosyayı temizler. Tam bitmiş iş varsa dosya aynen kalır.
    public void Abort() => Close(delete: !_complete);
    public void Dispose() => Abort();

    void Close(bool delete)
    {
        try { _fs?.Dispose(); } catch { }
        _fs = null;
        try { _hash?.Dispose(); } catch { }
        _hash = null;
        if (delete && _path.Length > 0) { try { File.Delete(_path); } catch { } }
        // A kept file marks the job complete, so a later Abort or Dispose leaves it on disk.
        if (!delete) _complete = true;
    }
}
