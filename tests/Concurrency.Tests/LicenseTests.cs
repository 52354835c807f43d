/*
 * Tests License, UsageTracker, KeyValueStore and LicenseUtil without any signed text. Helpers
 * build well-formed but unsigned texts. Tests that need a valid license set the internal status
 * field directly, which reaches the expiry, limit and rollback checks. Other tests round-trip
 * license text and usage through isolated storage, persist settings through KeyValueStore, and
 * check that key strings, encryption modes and deactivation codes convert back to their input.
 */
using System;
using System.Collections.Generic;
using Concurrency;
using Xunit;

namespace Concurrency.Tests
{
  // No license text is signed here: the tests show that unsigned texts are refused,
  // and reach what lies behind the check through the internal classes.
  public class LicenseTests
  {
    #region Helpers

    private const string Key = "AAECAwQFBgcICQoLDA0ODw==";
    /// <summary>
    /// ShortKey is paired only with texts in key-string form; Key is used with Base64 texts.
    /// </summary>
    private const string ShortKey = "AAECAwQFBgc=";

    // a well-formed text that no key signed, new for each test so that stored state is its own
    private static License Unsigned()
    {
      return new License(Convert.ToBase64String(Guid.NewGuid().ToByteArray()), Key);
    }

    private static License Tracked()
    {
      License license = Unsigned();
      // TracksUsage is the flag that makes UsageTracker store usage for this license and check it
      // for rollback.
      license.Features |= LicenseFlags.TracksUsage;
      return license;
    }

    #endregion

    #region License check

    [Fact]
    public void UnsignedTextIsInvalid()
    {
      License license = Unsigned();
      Assert.Equal(ValidationResult.Invalid, license.Status);
      Assert.False(license.IsValid());
      Assert.True(license.HasIssues());
      Assert.True(license.IsRestricted());
    }

    [Fact]
    public void MalformedOrShortFormTextIsInvalid()
    {
      License malformed = new License("not a license", Key);
      Assert.Equal(ValidationResult.Invalid, malformed.Status);
      // GetError for the Invalid result exposes the cause; for text that is not Base64 it is a
      // FormatException.
      Assert.IsType<FormatException>(malformed.GetError(ValidationResult.Invalid));

      // Twenty-four zero bytes in key-string form still fail validation with the short key, as
      // does a text with characters outside the key-string alphabet.
      License shortForm = new License(LicenseUtil.ToKeyString(new byte[24]), ShortKey);
      Assert.False(shortForm.IsValid());
      Assert.False(new License("AAAAA-AAAA!", ShortKey).IsValid());

      // Assert.Throws matches the exact type, so a text of exactly KeyLength characters must raise
      // a plain Exception, not a subclass.
      Assert.Throws<Exception>(() => new License(new string('A', License.KeyLength), Key));
    }

    [Fact]
    public void LicenseTextIsSavedLoadedAndReset()
    {
      // A fresh store name keeps this test's isolated-storage entry apart. Text saved under it
      // must load back unchanged, yet it still does not validate.
      string store = Guid.NewGuid().ToString("N");
      License license = new License(LicenseSource.IsolatedStorage, store, Key);
      license.LicenseText = "text " + store;
      Assert.True(license.Save());

      License loaded = new License(LicenseSource.IsolatedStorage, store, Key);
      Assert.True(loaded.Load());
      Assert.Equal(license.LicenseText, loaded.LicenseText);
      Assert.False(loaded.IsValid());

      loaded.ResetStore();
      // After ResetStore, loading the same store name fails. Saving to a Resource source reports
      // false.
      Assert.False(new License(LicenseSource.IsolatedStorage, store, Key).Load());
      Assert.False(new License(LicenseSource.Resource, "Missing.License", Key).Save());
    }

    [Fact]
    public void UsageIsKeptInIsolatedStorage()
    {
      License license = Tracked();
      // Two launches are recorded, then a second tracker on the same license reads them back: 2
      // launches, 1 active day, and a DaysSinceFirstUse of 1 on the first day.
      UsageTracker usage = new UsageTracker(license);
      usage.RecordLaunch();
      usage.RecordLaunch();

      UsageTracker reloaded = new UsageTracker(license);
      Assert.Equal(2, reloaded.LaunchCount);
      Assert.Equal(1, reloaded.ActiveDays);
      Assert.Equal(1, reloaded.DaysSinceFirstUse);
      Assert.False(reloaded.ClockRolledBack);
    }

    [Fact]
    public void ClockRollbackInStoredUsageIsCaughtWhenUsageIsTracked()
    {
      License license = Tracked();
      // A negative DaysSinceFirstUse written through one tracker is read by the next as a
      // rollback, with LaunchCount pinned at short.MaxValue. Once TracksUsage is cleared, the same
      // stored data no longer reports a rollback.
      new UsageTracker(license).DaysSinceFirstUse = -3;

      UsageTracker reloaded = new UsageTracker(license);
      Assert.True(reloaded.ClockRolledBack);
      Assert.Equal(short.MaxValue, reloaded.LaunchCount);

      license.Features &= ~LicenseFlags.TracksUsage;
      Assert.False(new UsageTracker(license).ClockRolledBack);
    }

    [Fact]
    public void ValidationBehindTheCheckReportsExpiryLimitsAndRollback()
    {
      License license = Tracked();
      // Setting the internal status to Valid bypasses the signature check. An end date of
      // yesterday plus a file limit of 0 then yield both flags combined in Status.
      license.status = LicenseStatus.Valid;
      license.Features |= LicenseFlags.HasEndDate | LicenseFlags.HasFileLimit;
      license.endDate = DateTime.Now.AddDays(-1);
      license.fileLimit = 0;
      Assert.Equal(ValidationResult.Expired | ValidationResult.FileLimitReached, license.Status);
      Assert.True(license.HasIssues());

      License rolledBack = Tracked();
      rolledBack.status = LicenseStatus.Valid;
      new UsageTracker(rolledBack).DaysSinceFirstUse = -3;
      // With a valid status and a stored rollback, Status is ClockRolledBack alone.
      Assert.Equal(ValidationResult.ClockRolledBack, rolledBack.Status);
    }

    #endregion

    #region License settings

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
      License license = Unsigned();
      license.SetValue("gone", "soon");
      license.RemoveValue("gone");
      // The values cover null, empty, text containing the backtick and tilde characters, and a
      // resource string. The count check below also shows that the removed "gone" key was not
      // stored.
      Dictionary<string, string> values = new Dictionary<string, string>
      {
        { "plain", "value" },
        { "null", null },
        { "empty", string.Empty },
        { "separators", "a`b~`c~" },
        { "marker", ResourceStrings.GetString(10722) }
      };
      foreach (KeyValuePair<string, string> pair in values)
        license.SetValue(pair.Key, pair.Value);

      string read;
      Assert.True(license.TryGetValue("plain", out read));
      Assert.Equal("value", read);

      // A new KeyValueStore over the same license reads the persisted values. The comparison
      // therefore checks what was stored, not the license's in-memory copy.
      KeyValueStore stored = new KeyValueStore(license);
      stored.Initialize();
      Assert.Equal(values.Count, stored.values.Count);
      foreach (KeyValuePair<string, string> pair in values)
        Assert.Equal(pair.Value, stored.values[pair.Key]);

      // ClearValues leaves nothing in storage, and a null key is refused with
      // ArgumentNullException.
      license.ClearValues();
      stored = new KeyValueStore(license);
      stored.Initialize();
      Assert.Empty(stored.values);
      Assert.Throws<ArgumentNullException>(() => license.SetValue(null, "x"));
    }

    #endregion

    #region Service calls

    [Fact]
    public void EveryServiceCallIsRefused()
    {
      License license = Unsigned();
      // A five-character key is reported as InvalidKey, while a full-length key is reported as
      // Failed. The remaining calls return fixed refusals: false, null, an available service, an
      // activation count of int.MaxValue, not revoked, and the message of resource string 9599.
      Assert.Equal(ActivationResult.InvalidKey, license.Activate("ABCDE"));
      Assert.Equal(ActivationResult.Failed, license.Activate(new string('A', License.KeyLength), "product"));
      Assert.False(license.Register("serial", null));
      Assert.Null(license.Deactivate());
      Assert.Null(license.DeactivateOffline());
      Assert.True(license.IsServiceAvailable());
      Assert.Equal(int.MaxValue, license.GetActivationCount());
      Assert.False(license.IsRevoked());
      Assert.Equal(ResourceStrings.GetString(9599), license.TestService().Message);
      Assert.False(license.CanTransfer());
      Assert.False(license.CanExtend());
    }

    #endregion

    #region Conversions

    [Fact]
    public void KeyStringsRoundTripAndMalformedOnesAreRefused()
    {
      License license = new License(Key);
      byte[] data = { 0, 1, 2, 250, 255, 7, 128 };
      string keyString = license.ToKeyString(data);
      // Key strings must decode the same in lower case and with "-" inserted every five characters
      // by FormatGroups. Base64 and key-string forms must convert into each other without loss.
      Assert.Equal(data, license.FromKeyString(keyString.ToLowerInvariant()));
      Assert.Equal(data, license.FromKeyString(LicenseUtil.FormatGroups(keyString, "-", 5)));
      Assert.Equal(Convert.ToBase64String(data), license.KeyStringToBase64(license.Base64ToKeyString(Convert.ToBase64String(data))));

      // Malformed input returns null instead of throwing: "ABC1" holds a '1', which is outside the
      // A–Z, 2–7 alphabet that the code pattern below uses, and the other inputs are too short or
      // not Base64.
      Assert.Null(license.FromKeyString("ABC1"));
      Assert.Null(license.FromKeyString("ABC"));
      Assert.Null(license.KeyStringToBase64("AB"));
      Assert.Null(license.Base64ToKeyString("%"));

      // IsActivationKey accepts the key string of 23 bytes but not that of 22, and rejects
      // KeyLength characters of '1'.
      Assert.True(License.IsActivationKey(LicenseUtil.ToKeyString(new byte[23])));
      Assert.False(License.IsActivationKey(LicenseUtil.ToKeyString(new byte[22])));
      Assert.False(License.IsActivationKey(new string('1', License.KeyLength)));
    }

    [Fact]
    public void TextIsEncryptedAndDecryptedInEachMode()
    {
      License license = new License(Key);
      string text = "machine 42 ` ~ ü";
      // Only the None mode leaves the text unchanged. Every mode, with backtick, tilde and
      // non-ASCII characters in the text, must decrypt back to the input.
      foreach (EncryptionMode mode in new[] { EncryptionMode.None, EncryptionMode.Encrypted, EncryptionMode.Scrambled })
      {
        license.Encryption = mode;
        string encrypted = license.Encrypt(text);
        Assert.Equal(mode == EncryptionMode.None, encrypted == text);
        Assert.Equal(text, license.Decrypt(encrypted));
      }
    }

    [Fact]
    public void ChangedEncryptedTextDecryptsToNull()
    {
      License license = new License(Key);
      license.Encryption = EncryptionMode.Encrypted;
      byte[] data = Convert.FromBase64String(license.Encrypt("activation"));
      // Flipping the low bit of the last encrypted byte must make Decrypt return null rather than
      // altered text.
      data[data.Length - 1] ^= 1;
      Assert.Null(license.Decrypt(Convert.ToBase64String(data)));
    }

    [Fact]
    public void MachineTokenCodesAndExport()
    {
      License license = Unsigned();
      // By default the machine token is the Base64 of DataProtector.Hash over no bytes. With
      // UseMachineKey off, both the token and Export are empty.
      Assert.Equal(Convert.ToBase64String(DataProtector.Hash(new byte[0], 32771u)), license.GetMachineTokenText());
      license.UseMachineKey = false;
      Assert.Equal(string.Empty, license.GetMachineTokenText());
      Assert.Equal(string.Empty, license.Export());

      byte[] content = { 0, 0, 0, 0, 9, 8, 7 };
      // After Deserialize, the deactivation code is a key string in "-"-separated groups of five.
      // Decoded, its first 8 bytes equal the first 8 bytes of the hash over the content and
      // SecretKey, and the rest is the content itself.
      license.Deserialize(content);
      string code = license.CreateDeactivationCode();
      Assert.Matches("^([A-Z2-7]{5}-)+[A-Z2-7]{1,5}$", code);
      byte[] decoded = LicenseUtil.FromKeyString(code);
      Assert.Equal(content, decoded[8..]);
      Assert.Equal(DataProtector.Hash(new[] { content, license.SecretKey }, 32771u)[..8], decoded[..8]);
    }

    #endregion
  }
}
