/*
 * Provides the byte and text helpers of the license code: copying, joining and splitting arrays, a
 * reversible XOR scramble, a base-32 key text in groups, file names from MD5 hashes, and the
 * escaped form that PairSerializer writes. DataProtector builds its license texts from Concat,
 * Split, ToKeyString, FromKeyString and FormatGroups. ToKeyString and FromKeyString undo each
 * other for any byte array.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Concurrency
{
  internal static class LicenseUtil
  {
    #region Bytes

    // key strings are base 32 with this alphabet, five bits a character
    private const string KeyAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    internal static bool IsNullOrEmpty(string text)
    {
      return string.IsNullOrEmpty(text);
    }

    internal static bool IsNullOrEmpty(byte[] data)
    {
      return data == null || data.Length == 0;
    }

    /// <summary>
    /// The result is false when either array is null or too short for its range; a count of zero
    /// with both arrays present gives true.
    /// </summary>
    internal static bool AreEqual(byte[] a, int aOffset, byte[] b, int bOffset, int count)
    {
      if (a == null || b == null || a.Length < aOffset + count || b.Length < bOffset + count)
        return false;
      for (int n = 0; n < count; n++)
      {
        if (a[aOffset + n] != b[bOffset + n])
          return false;
      }
      return true;
    }

    internal static byte[] CloneBytes(byte[] data)
    {
      return data == null ? null : (byte[])data.Clone();
    }

    internal static byte[] CopyBytes(byte[] data)
    {
      return CloneBytes(data);
    }

    /// <summary>
    /// Joins the parts in their order; a null part makes AddRange throw.
    /// </summary>
    internal static byte[] Concat(byte[][] parts)
    {
      List<byte> result = new List<byte>();
      foreach (byte[] part in parts)
        result.AddRange(part);
      return result.ToArray();
    }

    // splits data into its first count bytes and the rest
    internal static void Split(byte[] data, out byte[] first, out byte[] rest, int count)
    {
      // count must lie between 0 and data.Length; a larger count gives rest a negative length, and
      // the allocation throws.
      first = new byte[count];
      rest = new byte[data.Length - count];
      Buffer.BlockCopy(data, 0, first, 0, count);
      Buffer.BlockCopy(data, count, rest, 0, rest.Length);
    }

    // the first 8 bytes of a hash, as deactivation codes carry them
    internal static byte[] Truncate(byte[] data)
    {
      byte[] first, rest;
      Split(data, out first, out rest, 8);
      return first;
    }

    // reversible in place: scrambling twice gives the data back
    internal static void Scramble(byte[] data)
    {
      // The mask depends on the index only. Byte 1 is XORed with 0xA5 ^ 31 = 0xBA, and from n = 9
      // on the product is cut to its low byte.
      for (int n = 0; n < data.Length; n++)
        data[n] ^= (byte)(0xA5 ^ n * 31);
    }

    internal static LicenseKind KindFromHash(byte[] hash)
    {
      // Takes at most the first four bytes, with zeros after a shorter hash, and reads them in the
      // platform's byte order; on a little-endian machine {1, 2} gives 513.
      byte[] value = new byte[4];
      Buffer.BlockCopy(hash, 0, value, 0, Math.Min(hash.Length, 4));
      return (LicenseKind)BitConverter.ToUInt32(value, 0);
    }

    #endregion

    #region Text

    internal static string ToKeyString(byte[] data)
    {
      StringBuilder builder = new StringBuilder();
      int buffer = 0;
      int bits = 0;
      foreach (byte b in data)
      {
        buffer = (buffer << 8) | b;
        bits += 8;
        while (bits >= 5)
        {
          bits -= 5;
          builder.Append(KeyAlphabet[(buffer >> bits) & 31]);
        }
      }
      // The last 1 to 4 bits are padded on the right with zeros. The byte 0xFF gives '7' from its
      // top five bits, then '4' from its last three bits plus two zero bits. So n bytes take
      // ceil(8n / 5) characters.
      if (bits > 0)
        builder.Append(KeyAlphabet[(buffer << (5 - bits)) & 31]);
      return builder.ToString();
    }

    // null for a text that is no key string; group separators are ignored
    internal static byte[] FromKeyString(string text)
    {
      if (text == null)
        return null;
      // Only the first character of the separator text is skipped; it is the same text that
      // EncodeShort passes to FormatGroups.
      char separator = ResourceStrings.GetString(7748)[0];
      List<byte> data = new List<byte>();
      int buffer = 0;
      int bits = 0;
      foreach (char c in text.ToUpperInvariant())
      {
        if (c == separator)
          continue;
        int value = KeyAlphabet.IndexOf(c);
        if (value < 0)
          return null;
        buffer = (buffer << 5) | value;
        bits += 5;
        if (bits >= 8)
        {
          bits -= 8;
          data.Add((byte)(buffer >> bits));
        }
      }
      // The leftover bits must be fewer than 5 and all zero, as ToKeyString pads them. "74" leaves
      // two zero bits and gives {255}, while "75" leaves a 1 bit and gives null.
      if (bits >= 5 || (buffer & ((1 << bits) - 1)) != 0)
        return null;
      return data.ToArray();
    }

    internal static string FormatGroups(string text, string separator, int size)
    {
      StringBuilder builder = new StringBuilder();
      // The text is cut into groups of size characters with the separator between them, and the
      // last group may be shorter. "ABCDEFGHIJKL" with "-" and 5 gives "ABCDE-FGHIJ-KL", and an
      // empty text gives an empty string.
      for (int n = 0; n < text.Length; n += size)
      {
        if (n > 0)
          builder.Append(separator);
        builder.Append(text, n, Math.Min(size, text.Length - n));
      }
      return builder.ToString();
    }

    internal static string GetHashName(string text)
    {
      return GetHashName(text, false);
    }

    // a file name from the hash of the text: "{guid}", or plain digits for a marker
    internal static string GetHashName(string text, bool plain)
    {
      // MD5 yields the 16 bytes that Guid needs. Guid reads its first three fields in
      // little-endian order, so the name is not the hash's hex digits in order.
      Guid guid = new Guid(DataProtector.Hash(Encoding.UTF8.GetBytes(text), 32771u));
      return guid.ToString(plain ? "N" : "B");
    }

    // undoes the escaping of PairSerializer: "~`" is "`" and "~0" is "~"
    internal static string Unescape(string text)
    {
      StringBuilder builder = new StringBuilder(text.Length);
      for (int n = 0; n < text.Length; n++)
      {
        char c = text[n];
        // A '~' followed by any character other than '0' gives that character, and a '~' at the
        // very end is kept: "a~0~`b" gives "a~`b".
        if (c == '~' && n + 1 < text.Length)
        {
          n++;
          c = text[n] == '0' ? '~' : text[n];
        }
        builder.Append(c);
      }
      return builder.ToString();
    }

    #endregion
  }

  // writes strings in the form that KeyValueStore.SplitPairs reads back
  internal class PairSerializer
  {
    #region Writing

    private readonly StringBuilder builder = new StringBuilder();

    public void Write(string value)
    {
      if (value != null)
      {
        // Empty is written as the marker text, and a value equal to the marker as the doubled
        // marker. Null writes nothing before the separator, so null, empty and the marker stay
        // apart.
        if (value.Length == 0)
          value = ResourceStrings.GetString(10722);
        else if (value == ResourceStrings.GetString(10722))
          value = ResourceStrings.GetString(10725);
        // "~" is escaped before "`", so the "~" added by the second replace is not escaped again:
        // "a`b~" is written as "a~`b~0`".
        builder.Append(value.Replace("~", "~0").Replace("`", "~`"));
      }
      builder.Append('`');
    }

    public byte[] GetBytes()
    {
      return Encoding.UTF8.GetBytes(builder.ToString());
    }

    #endregion
  }

  internal static class NameValidator
  {
    #region Validation

    // a name is valid when it has text and no control characters; an empty one only when it is not required
    internal static bool Validate(string name, bool required, ref bool handled)
    {
      handled = true;
      // Null, empty and whitespace-only names count as empty, so a name of only a tab passes when
      // not required, though a tab is a control character.
      if (string.IsNullOrWhiteSpace(name))
        return !required;
      foreach (char c in name)
      {
        if (char.IsControl(c))
          return false;
      }
      return true;
    }

    #endregion
  }
}
