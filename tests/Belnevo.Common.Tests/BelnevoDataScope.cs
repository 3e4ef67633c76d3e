namespace Belnevo.Common.Tests;

/// BELNEVO_DATA'yı test süresince geçici bir klasöre çevirir; bu değişkeni kullanan testler tek
/// koleksiyonda sırayla koşar.
public sealed class BelnevoDataScope : IDisposable
{
    static readonly SemaphoreSlim Gate = new(1, 1);
    public string Dir { get; } = Directory.CreateTempSubdirectory("belnevo-data").FullName;

    public BelnevoDataScope()
    {
        Gate.Wait();
        Environment.SetEnvironmentVariable("BELNEVO_DATA", Dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BELNEVO_DATA", null);
        Gate.Release();
    }
}
