/*
 * Helpers for the login key exchange: base64url conversion, X25519 key pairs from BouncyCastle,
 * and unsealing of the sync key. Unseal combines the device private key with the server's
 * ephemeral public key into a shared secret, turns it into an AES-256 key with HKDF, and decrypts
 * AES-GCM data whose last 16 bytes are the tag.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;

namespace Sellelix.Core;

// Криптография входа: ключи устройства (X25519), обмен с сервером и расшифровка
// ключа синхронизации. Параметры обмена ДОЛЖНЫ совпадать с серверными:
// hkdf-sha256 без соли, info "lanlavex-e2ee-escrow-v1", aes-256-gcm с 16-байтовым тегом.
public static class LanlavexCrypto {
    private static readonly byte[] EscrowInfo = Encoding.UTF8.GetBytes("lanlavex-e2ee-escrow-v1");

    /// <summary>
    /// Accepts URL-safe or standard base64 with or without padding, then restores the padding, so a
    /// 43-character string gets one '='.
    /// </summary>
    public static byte[] FromB64(string s)
        => Convert.FromBase64String(s.Trim().Replace('-', '+').Replace('_', '/').TrimEnd('=') switch {
            var t => t + new string('=', (4 - t.Length % 4) % 4),
        });

    public static string ToB64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static (byte[] priv, byte[] pub) NewKeyPair() {
        // Any 32 random bytes serve as the private key; X25519 clamps the scalar when it is used.
        byte[] priv = RandomNumberGenerator.GetBytes(32);
        return (priv, PublicFor(priv));
    }

    public static byte[] PublicFor(byte[] priv)
        => new X25519PrivateKeyParameters(priv, 0).GeneratePublicKey().GetEncoded();

    // Расшифровывает ключ синхронизации, запечатанный публичным ключом устройства.
    public static string? Unseal(byte[] sellelixPrivate, string ephemeralPublicKey, string iv, string ciphertext) {
        try {
            var agree = new X25519Agreement();
            agree.Init(new X25519PrivateKeyParameters(sellelixPrivate, 0));
            byte[] shared = new byte[32];
            agree.CalculateAgreement(new X25519PublicKeyParameters(FromB64(ephemeralPublicKey), 0), shared, 0);

            byte[] aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, Array.Empty<byte>(), EscrowInfo);
            byte[] nonce = FromB64(iv);
            byte[] all = FromB64(ciphertext);
            // The nonce must be 12 bytes and the data at least one ciphertext byte plus the
            // 16-byte tag; a tag that does not match makes Decrypt throw, which the catch turns
            // into null.
            if (nonce.Length != 12 || all.Length < 17)
                return null;
            byte[] tag = all[^16..];
            byte[] ct = all[..^16];
            byte[] plain = new byte[ct.Length];
            using var aes = new AesGcm(aesKey, 16);
            aes.Decrypt(nonce, ct, tag, plain);
            CryptographicOperations.ZeroMemory(shared);
            // Only a 32-byte plaintext is accepted and returned as base64url.
            return plain.Length == 32 ? ToB64Url(plain) : null;
        }
        catch {
            return null;
        }
    }
}
