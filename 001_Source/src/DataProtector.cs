using System;
using System.Security.Cryptography;

namespace Concurrency
{
  internal static class DataProtector
  {
    #region Hashing

    // 32771 is the id of MD5, the only algorithm the license asks for
    internal static byte[] Hash(byte[] data, uint algorithm)
    {
      if (algorithm != 32771u)
        throw new NotSupportedException();
      return MD5.HashData(data);
    }

    internal static byte[] Hash(byte[][] parts, uint algorithm)
    {
      return Hash(LicenseUtil.Concat(parts), algorithm);
    }

    #endregion

    #region Signing

    internal static int GetKeySize(byte[] key)
    {
      return key.Length * 8;
    }

    // a keyed signature as long as the key
    internal static byte[] Sign(byte[] key, byte[] data)
    {
      // The key is the HKDF input key material and the data is the info. The output is as long as
      // the key, so an 8-byte key gives an 8-byte signature.
      return HKDF.DeriveKey(HashAlgorithmName.SHA256, key, key.Length, null, data);
    }

    // the license text: the signature, then the data
    internal static string Encode(byte[] data, byte[] signature)
    {
      return Convert.ToBase64String(LicenseUtil.Concat(new byte[][] { signature, data }));
    }

    internal static string EncodeShort(byte[] data, byte[] signature)
    {
      string text = LicenseUtil.ToKeyString(LicenseUtil.Concat(new byte[][] { signature, data }));
      // The separator must be the same resource string that FromKeyString skips, or a grouped key
      // fails to parse.
      return LicenseUtil.FormatGroups(text, ResourceStrings.GetString(7748), 5);
    }

    // reads the license from its text only when the key signed it
    internal static bool VerifyLicense(License license, byte[] key)
    {
      int size = GetKeySize(key) / 8;
      string text = license.LicenseKey.Trim();
      // An 8-byte key means the short key-string form. Any other size means base64, where bad text
      // throws FormatException instead of returning false.
      byte[] data = size == 8 ? LicenseUtil.FromKeyString(text) : Convert.FromBase64String(text);
      // At least one byte of content must follow the signature.
      if (data == null || data.Length <= size)
        return false;
      byte[] signature, content;
      LicenseUtil.Split(data, out signature, out content, size);
      // The comparison takes the same time wherever the bytes differ.
      if (!CryptographicOperations.FixedTimeEquals(signature, Sign(key, content)))
        return false;
      license.Deserialize(content);
      license.Signature = signature;
      return true;
    }

    #endregion
  }

  // AES in 8-bit feedback mode, so that text of any length needs no padding
  internal static class SymmetricCipher
  {
    #region Cipher

    internal static byte[] Encrypt(byte[] data, byte[] key)
    {
      using (Aes aes = Create(key))
      {
        // Each call uses a fresh random IV, stored as the first 16 bytes, which Decrypt splits
        // off.
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        return LicenseUtil.Concat(new byte[][] { iv, aes.EncryptCfb(data, iv, PaddingMode.None, 8) });
      }
    }

    internal static byte[] Decrypt(byte[] data, byte[] key)
    {
      byte[] iv, cipher;
      LicenseUtil.Split(data, out iv, out cipher, 16);
      using (Aes aes = Create(key))
        return aes.DecryptCfb(cipher, iv, PaddingMode.None, 8);
    }

    private static Aes Create(byte[] key)
    {
      Aes aes = Aes.Create();
      // Hashing turns a key of any length into a 256-bit AES key.
      aes.Key = SHA256.HashData(key);
      return aes;
    }

    #endregion
  }
}
