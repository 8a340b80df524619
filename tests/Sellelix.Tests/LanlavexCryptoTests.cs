/*
 * Checks LanlavexCrypto.Unseal against a sealing routine built here from BouncyCastle X25519
 * together with the .NET HKDF and AesGcm classes. This tests the device side against a separate
 * implementation of the server's scheme. Each case makes a new device key pair, seals a random key
 * to its public half, and unseals it with the private half. A valid seal must give the key back as
 * base64url text, whether the seal uses padded standard base64 or unpadded URL-safe encoding. A
 * wrong recipient, a short nonce or a wrong key length must give null.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Sellelix.Core;
using Xunit;

namespace Sellelix.Tests;

public sealed class LanlavexCryptoTests
{
    /// <summary>The server's seal (data.md §5.3): X25519 with an ephemeral key, HKDF-SHA256, AES-256-GCM.</summary>
    static (string Eph, string Iv, string Ct) Seal(byte[] devicePublic, byte[] key, int ivLength, bool url)
    {
        // A fresh ephemeral key is made for each seal; its public half is sent with the ciphertext
        // so the device can repeat the agreement.
        var eph = new X25519PrivateKeyParameters(new SecureRandom());
        var shared = new byte[32];
        var agree = new X25519Agreement();
        agree.Init(eph);
        agree.CalculateAgreement(new X25519PublicKeyParameters(devicePublic, 0), shared, 0);
        // HKDF with an empty salt and a fixed info string turns the 32-byte shared secret into the
        // 32-byte AES key; Unseal must derive it from the same inputs.
        var k = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Array.Empty<byte>(),
            Encoding.UTF8.GetBytes("lanlavex-e2ee-escrow-v1"));
        // Encryption always uses all 12 nonce bytes, and ivLength only trims what is sent, so
        // ivLength 11 gives Unseal a nonce that cannot decrypt.
        var iv = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[key.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(k, 16)) gcm.Encrypt(iv, key, ct, tag);
        // With url set, standard base64 becomes URL-safe: padding is dropped, '+' becomes '-' and
        // '/' becomes '_'.
        string B64(byte[] b) => url
            ? Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_') : Convert.ToBase64String(b);
        // The 16-byte tag follows the ciphertext, so a 32-byte key gives 48 bytes of ct, and
        // keyLength 0 gives the tag alone.
        return (B64(eph.GeneratePublicKey().GetEncoded()), B64(iv[..ivLength]), B64(ct.Concat(tag).ToArray()));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Unseal_OfTheServersSeal_GivesTheSyncKey(bool url)
    {
        var (priv, pub) = LanlavexCrypto.NewKeyPair();
        var key = RandomNumberGenerator.GetBytes(32);
        var (eph, iv, ct) = Seal(pub, key, 12, url);

        var syncKey = LanlavexCrypto.Unseal(priv, eph, iv, ct);

        Assert.Equal(LanlavexCrypto.ToB64Url(key), syncKey);
        // 32 bytes are 256 bits, which fill 43 base64url characters of 6 bits each without
        // padding.
        Assert.Equal(43, syncKey!.Length);
    }

    [Theory]
    [InlineData(true, 12, 32)]   // sealed for another device
    [InlineData(false, 11, 32)]  // short nonce
    [InlineData(false, 12, 31)]  // not a 32-byte key
    [InlineData(false, 12, 0)]   // tag only
    public void Unseal_GivesNull_ForAWrongKeyNonceOrLength(bool otherDevice, int ivLength, int keyLength)
    {
        var (priv, pub) = LanlavexCrypto.NewKeyPair();
        // Sealing to another device's public key gives a shared secret this private key cannot
        // reproduce, so decryption fails.
        var (eph, iv, ct) = Seal(otherDevice ? LanlavexCrypto.NewKeyPair().pub : pub,
            RandomNumberGenerator.GetBytes(keyLength), ivLength, false);

        Assert.Null(LanlavexCrypto.Unseal(priv, eph, iv, ct));
    }
}
