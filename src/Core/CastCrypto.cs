using System;
using System.Security.Cryptography;

namespace Sellelix.Core;

/// <summary>
/// Высокоуровневые криптографические примитивы Cast-сессии.
/// </summary>
public static class CastCrypto
{
    /// <summary>Случайный ключ сессии.</summary>
    public static byte[] GenerateRandomKey(int bytes = 16)
    {
        var key = new byte[bytes];
        RandomNumberGenerator.Fill(key);
        return key;
    }

    public static string ToHexString(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    public static byte[] FromHexString(string hex) => Convert.FromHexString(hex);

    /// <summary>
    /// Вычислить полный IV для конкретного кадра: маска сессии XOR идентификатор кадра
    /// в байтах 8-11 (big-endian), как его считают приёмники Cast.
    /// </summary>
    public static byte[] ComputeFrameIv(byte[] baseIvMask, uint frameId)
    {
        // Cloned so the session mask stays unchanged across frames. The mask needs at least 12
        // bytes. Example: frameId 0x00000102 XORs byte 10 with 0x01 and byte 11 with 0x02.
        var iv = (byte[])baseIvMask.Clone();
        iv[8] ^= (byte)(frameId >> 24);
        iv[9] ^= (byte)(frameId >> 16);
        iv[10] ^= (byte)(frameId >> 8);
        iv[11] ^= (byte)(frameId);
        return iv;
    }

    /// <summary>
    /// AES-128-CTR, реализованный как поточный шифр поверх ECB-блоков
    /// с возрастающим счётчиком.
    /// </summary>
    public static byte[] ProcessAesCtr(byte[] key, byte[] iv, byte[] data)
    {
        if (key.Length != 16)
            throw new ArgumentException("Длина ключа AES-128 должна быть 16 байт.", nameof(key));
        if (iv.Length != 16)
            throw new ArgumentException("Длина IV должна быть 16 байт.", nameof(iv));

        using var aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        // CTR uses only the encrypt direction, so this same method also decrypts. ECB without
        // padding turns each counter block into 16 bytes of keystream, and needs no IV.
        using var encryptor = aes.CreateEncryptor(key, null);

        var counterBlock = (byte[])iv.Clone();
        var result = new byte[data.Length];
        var keystream = new byte[16];

        for (int blockOffset = 0; blockOffset < data.Length; blockOffset += 16)
        {
            encryptor.TransformBlock(counterBlock, 0, 16, keystream, 0);

            // The last partial block uses only the leading keystream bytes. Empty data returns an
            // empty array.
            int chunkLength = Math.Min(16, data.Length - blockOffset);
            for (int i = 0; i < chunkLength; i++)
            {
                result[blockOffset + i] = (byte)(data[blockOffset + i] ^ keystream[i]);
            }

            // Инкремент 16-байтного счётчика (big-endian).
            for (int i = 15; i >= 0; i--)
            {
                // The carry propagates leftward: …00FF becomes …0100, and all FF bytes wrap to
                // zero.
                if (++counterBlock[i] != 0) break;
            }
        }

        return result;
    }
}
