/*
 * Two KeyService instances share the key file, so the second Initialize reads what the first one
 * wrote or found, and the public key must equal one derived afresh from the private key.
 */
using Org.BouncyCastle.Crypto.Parameters;
using VpnApp.Services;
using Xunit;

namespace VpnApp.Tests;

public class KeyServiceTests
{
    [Fact]
    public void KeepsTheSameKeyPairAcrossInstances()
    {
        var first = new KeyService();
        first.Initialize();
        var second = new KeyService();
        second.Initialize();

        Assert.Equal(32, first.PrivateKey.Length);
        Assert.Equal(first.PrivateKey, second.PrivateKey);
        Assert.Equal(first.PublicKeyBase64, second.PublicKeyBase64);
        Assert.Equal(new X25519PrivateKeyParameters(first.PrivateKey).GeneratePublicKey().GetEncoded(), second.PublicKey);
    }
}
