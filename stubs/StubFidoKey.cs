// A stand-in for a FIDO2 security key, used by the tests.
using System.Security.Cryptography;

namespace DorroBex.Stubs;

public sealed record StubCredential(string RpId, byte[] CredentialId, byte[] UserId, string UserName);

public sealed class StubFidoKey
{
    internal readonly object Sync = new();
    internal readonly List<(StubCredential Cred, ECDsa Key)> Store = new();
    internal string? PinValue;
    internal int Retries = 8;
    internal uint Counter;

    public StubFidoKey(string path, string productName = "Galmetro.com EvnoVik v1.5",
                       string manufacturer = "Galmetro", short vendorId = 0x1209, short productId = 0x0E1B)
    {
        Path = path;
        ProductName = productName;
        Manufacturer = manufacturer;
        VendorId = vendorId;
        ProductId = productId;
    }

    public string Path { get; }
    public string ProductName { get; }
    public string Manufacturer { get; }
    public short VendorId { get; }
    public short ProductId { get; }
    public bool PluggedIn { get; private set; }
    public DateTime PluggedAtUtc { get; set; }
    public bool UserTouches { get; set; } = true;
    public bool AllowsSilentRead { get; set; } = true;
    public int MinPinLength { get; set; } = 4;
    public int MaxResidentCredentials { get; set; } = 25;

    public string? Pin { get { lock (Sync) return PinValue; } }
    public int PinRetries { get { lock (Sync) return Retries; } }

    public IReadOnlyList<StubCredential> Credentials
    {
        get { lock (Sync) return Store.Select(e => e.Cred).ToList(); }
    }

    public void Plug()
    {
        lock (Sync)
        {
            PluggedIn = true;
            PluggedAtUtc = DateTime.UtcNow;
        }
    }

    public void Unplug()
    {
        lock (Sync) PluggedIn = false;
    }
}
