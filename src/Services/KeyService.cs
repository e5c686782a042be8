using System.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace VpnApp.Services;

/// <summary>
/// The client's WireGuard key pair (X25519), made once and kept in the app's data folder so that
/// the same key is used on every start.
/// </summary>
public class KeyService
{
    private static string KeyFile => Path.Combine(AppSettings.DataFolder, "client.key");

    public byte[] PrivateKey { get; private set; } = [];
    public byte[] PublicKey { get; private set; } = [];
    public string PublicKeyBase64 => PublicKey.Length == 32
        ? Convert.ToBase64String(PublicKey)
        : throw new InvalidOperationException("No WireGuard key pair is loaded.");

    public void Initialize()
    {
        X25519PrivateKeyParameters key;
        if (File.Exists(KeyFile))
        {
            key = new X25519PrivateKeyParameters(Convert.FromBase64String(File.ReadAllText(KeyFile).Trim()));
        }
        else
        {
            key = new X25519PrivateKeyParameters(new SecureRandom());
            Directory.CreateDirectory(AppSettings.DataFolder);
            File.WriteAllText(KeyFile, Convert.ToBase64String(key.GetEncoded()));
        }
        PrivateKey = key.GetEncoded();
        PublicKey = key.GeneratePublicKey().GetEncoded();
    }
}
