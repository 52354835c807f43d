/*
 * Holds a software licence whose terms are decoded from licence text using a base64 secret key,
 * checked lazily, then enforced and stored. Term getters call CheckValid, which runs Verify once
 * and caches the answer in status. Validate separately builds a ValidationResult bit set in
 * lastStatus from the feature flags, usage counters, dates, isolated-storage markers and service
 * replies. Serialize and Deserialize share one binary layout in which the Features flags decide
 * which fields are present and in what order. Licence text, usage and settings state, and
 * deactivation markers live in per-user isolated storage under hashed names, and Import moves
 * terms and live resources from a refreshed licence into this one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Concurrency
{
  /// <summary>
  /// Exposed to COM under a fixed GUID; members marked ComVisible(false) further down stay hidden
  /// from COM clients while remaining public to .NET callers.
  /// </summary>
  [ComVisible(true)]
  [Guid("D5C6A29A-0399-46ad-880C-33F3A8A5B19F")]
  internal class License
  {
    #region Constants
    /// <summary>
    /// Exact character count IsKeyFormat demands before it even tries LicenseUtil.FromKeyString, so
    /// text of any other length is never treated as an activation key.
    /// </summary>
    internal const int KeyLength = 37;
    #endregion

    #region Private Instance Variables
    // The license key.
    internal string LicenseKey;
    /// <summary>
    /// Free text exposed through CustomData; Serialize does not write it, so it does not travel
    /// inside exported or deactivation data.
    /// </summary>
    internal string UserData;
    /// <summary>
    /// Bytes decoded from the base64 EncodedKey. They go to DataProtector for verification and
    /// signing, to SymmetricCipher in Encrypt and Decrypt, and into the deactivation-code checksum.
    /// Set to null when the last EncodedKey value failed to decode as base64.
    /// </summary>
    internal byte[] SecretKey;
    /// <summary>
    /// Signature bytes placed after the product block when IsRegistered is set. Serialize creates
    /// them on demand from the unsigned form, and Export hands them to the encoder separately from
    /// the body.
    /// </summary>
    internal byte[] Signature;
    // Flags describing which license properties are set.
    internal LicenseFlags Features;
    /// <summary>
    /// Cached result of CheckValid. Unknown means Verify has not run since the text, source or
    /// encoded key last changed; Valid and Invalid stay put until one of those setters or
    /// ResetState puts it back to Unknown.
    /// </summary>
    internal LicenseStatus status;
    /// <summary>
    /// When false every term setter throws InvalidOperationException, and IsKind and HasFeature
    /// insist on a valid licence before answering; when true both of those skip the validity check.
    /// </summary>
    internal bool isEditable;
    /// <summary>
    /// For the limit fields below, short.MaxValue is the no-limit value and for seats it is 1: the
    /// setters clear the matching Has* flag for that value, so Serialize omits the field and
    /// Validate skips its check.
    /// </summary>
    internal short seats;
    internal short daysLimit;
    internal short graceDays;
    internal short usageLimit;
    internal short hitLimit;
    internal short warnLimit;
    internal short dayLimit;
    internal short fileLimit;
    /// <summary>
    /// Feature bitmap read by HasFeature, one bit per feature number. It is serialized behind a
    /// single length byte, which is why the HashValue setter rejects arrays longer than 255 bytes.
    /// </summary>
    internal byte[] hash;
    internal LicenseKind kind;
    internal DateTime startDate;
    internal DateTime endDate;
    internal TimeSpan duration;
    internal string product;
    internal byte[] token;
    /// <summary>
    /// Live handles created during validation; StopWatcher and StopUsageTimer dispose and null
    /// them, and TransferResources can move them between instances.
    /// </summary>
    private IDisposable watcher;
    private IDisposable usageTimer;
    /// <summary>
    /// Released once and closed by ReleaseLock during Dispose, or handed to another instance by
    /// TransferResources.
    /// </summary>
    private Semaphore lockSemaphore;
    /// <summary>
    /// Bit set produced by Validate. NotChecked means Validate has not run yet; it triggers
    /// validation in EnsureValidated and also decides whether Dispose(bool) tears anything down.
    /// </summary>
    internal ValidationResult lastStatus;
    /// <summary>
    /// Both trackers are created on first use through the Usage and Settings properties and dropped
    /// whenever the licence text is reset, so the next access builds fresh ones for the new text.
    /// </summary>
    private UsageTracker usageData;
    private KeyValueStore settingsStore;
    /// <summary>
    /// True only while Refresh runs Import, so the Dispose(true) at the end of CopyFrom does not
    /// send a seat-release request for the licence being replaced.
    /// </summary>
    private bool isImporting;
    /// <summary>
    /// Last buffer given to Deserialize; CreateDeactivationCode checksums it together with
    /// SecretKey and embeds it in the code.
    /// </summary>
    private byte[] rawData;
    internal string comment;
    internal AssemblyName assemblyName;
    internal Assembly hostAssembly;
    private EncryptionMode encryption;
    /// <summary>
    /// Cached isolated-storage file name for the deactivation marker, hashed from LicenseKey by
    /// EnsureStoreKey; set back to null whenever the licence text changes so the name is
    /// recomputed.
    /// </summary>
    internal string storeKey;
    internal string publisherName;
    internal int renewMinutes;
    /// <summary>
    /// Pair used by StopRenewWorker: the event is signalled and then the thread is joined, so both
    /// are set together and cleared together.
    /// </summary>
    private ManualResetEvent stopEvent;
    private Thread worker;
    /// <summary>
    /// When true, GetMachineToken runs the machine bytes through DataProtector.Hash instead of
    /// returning them raw.
    /// </summary>
    private bool useMachineKey = true;
    /// <summary>
    /// Last exception per ValidationResult bit. Validate clears it at the start, and CheckValid,
    /// VerifyToken, CheckHostAssembly and the service helpers each write under their own bit;
    /// GetError reads it.
    /// </summary>
    internal Dictionary<ValidationResult, Exception> errors = new Dictionary<ValidationResult, Exception>();
    internal AssemblyMatchFlags assemblyMatch = AssemblyMatchFlags.Default;
    internal LicenseSource source = LicenseSource.IsolatedStorage;
    internal string resourceName = string.Empty;
    internal string storeName = string.Empty;
    internal string encodedKey = string.Empty;
    /// <summary>
    /// Sent as the last value of every service request; the Salt setter turns null into an empty
    /// string so that value is never null.
    /// </summary>
    private string salt = string.Empty;
    #endregion

    #region Construction

    /// <summary>
    /// Chains to the default constructor for all defaults, then lets the EncodedKey setter decode
    /// the secret key, which throws ArgumentException for null or empty input.
    /// </summary>
    public License(string encodedKey)
      : this()
    {
      EncodedKey = encodedKey;
    }

    /// <summary>
    /// The encodedKey constructor runs first so SecretKey is already decoded; LicenseText then
    /// throws when the given text has the shape of an activation key.
    /// </summary>
    public License(string licenseKey, string encodedKey)
      : this(encodedKey)
    {
      LicenseText = licenseKey;
    }

    public License(LicenseSource source, string encodedKey)
      : this(source, string.Empty, encodedKey)
    {
    }

    /// <summary>
    /// location is routed by source: it becomes ResourceName for Resource and StoreName for
    /// IsolatedStorage, and is ignored for any other source. Source is assigned before EncodedKey
    /// and each setter resets the cached status.
    /// </summary>
    public License(LicenseSource source, string location, string encodedKey)
      : this()
    {
      Source = source;
      if (source == LicenseSource.Resource)
      {
        ResourceName = location;
      }
      if (source == LicenseSource.IsolatedStorage)
      {
        StoreName = location;
      }
      EncodedKey = encodedKey;
    }

    // construct a default license
    public License()
    {
      // No kind, no hash, no token and an open date range: startDate at MinValue and endDate at
      // MaxValue, which EndDate's rule treats as having no end date.
      kind = LicenseKind.None;
      hash = null;
      startDate = DateTime.MinValue;
      endDate = DateTime.MaxValue;
      token = null;
      product = string.Empty;
      lastStatus = ValidationResult.NotChecked;
      status = LicenseStatus.Unknown;
      // short.MaxValue in every limit is the value the setters recognise as unlimited, matching
      // the cleared Has* flags.
      hitLimit = short.MaxValue;
      warnLimit = short.MaxValue;
      dayLimit = short.MaxValue;
      fileLimit = short.MaxValue;
      daysLimit = short.MaxValue;
      graceDays = short.MaxValue;
      usageLimit = short.MaxValue;
      seats = 1;
      // New licences start with IsActive, IsTrial and HasStartDate set; every other Has* flag
      // stays clear until a setter or Deserialize changes Features.
      Features = LicenseFlags.IsActive | LicenseFlags.IsTrial | LicenseFlags.HasStartDate;
      UserData = string.Empty;
    }
    #endregion

    #region License Members

    /// <summary>
    /// Assigning new text drops everything derived from the old text: the marker name, both cached
    /// results, and the usage and settings trackers, before calling Dispose. Text that passes
    /// IsActivationKey is refused with an exception; Activate is the member that accepts such keys.
    /// </summary>
    public string LicenseText
    {
      get { return LicenseKey; }
      set
      {
        if (IsActivationKey(value))
          throw new Exception(ResourceStrings.GetString(8096));
        LicenseKey = value;
        storeKey = null;
        lastStatus = ValidationResult.NotChecked;
        status = LicenseStatus.Unknown;
        usageData = null;
        settingsStore = null;
        Dispose();
      }
    }

    /// <summary>
    /// Performs the same reset as assigning LicenseText but keeps the current text, so the next
    /// getter runs Verify again and the next Status read runs Validate again.
    /// </summary>
    public void ResetState()
    {
      storeKey = null;
      lastStatus = ValidationResult.NotChecked;
      status = LicenseStatus.Unknown;
      usageData = null;
      settingsStore = null;
      Dispose();
    }

    public string CustomData
    {
      get { return UserData; }
      set { UserData = value; }
    }

    public bool IsValid()
    {
      return CheckValid();
    }

    /// <summary>
    /// Runs Verify at most once per reset and caches the outcome in status. An exception from
    /// Verify counts as invalid and is stored under ValidationResult.Invalid; an Invalid result
    /// then stays cached until something sets status back to Unknown.
    /// </summary>
    internal bool CheckValid()
    {
      if (status == LicenseStatus.Unknown)
      {
        try
        {
          status = Verify() ? LicenseStatus.Valid : LicenseStatus.Invalid;
        }
        catch (Exception ex)
        {
          status = LicenseStatus.Invalid;
          errors[ValidationResult.Invalid] = ex;
        }
      }
      return status == LicenseStatus.Valid;
    }

    /// <summary>
    /// Getter pattern used by every term property below: CheckValid runs first so Verify has had
    /// its chance to run before the field is read. The setter treats 1 as the default and clears
    /// HasSeats for it.
    /// </summary>
    public short Seats
    {
      get
      {
        CheckValid();
        return seats;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        seats = value;
        if (seats == 1)
          Features &= ~LicenseFlags.HasSeats;
        else
          Features |= LicenseFlags.HasSeats;
      }
    }

    public bool HasSeats
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasSeats) != 0);
      }
    }

    /// <summary>
    /// Serialize stores this limit as a single byte and Deserialize reads one byte back, so only
    /// values 0 to 255 survive a round trip; for example 300 comes back as 44.
    /// </summary>
    public short DaysLimit
    {
      get
      {
        CheckValid();
        return daysLimit;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        daysLimit = value;
        if (daysLimit >= short.MaxValue)
          Features &= ~LicenseFlags.HasDaysLimit;
        else
          Features |= LicenseFlags.HasDaysLimit;
      }
    }

    public bool HasDaysLimit
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasDaysLimit) != 0);
      }
    }

    public short GraceDays
    {
      get
      {
        CheckValid();
        return graceDays;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        graceDays = value;
        if (graceDays >= short.MaxValue)
          Features &= ~LicenseFlags.HasGraceDays;
        else
          Features |= LicenseFlags.HasGraceDays;
      }
    }

    public bool HasGraceDays
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasGraceDays) != 0);
      }
    }

    /// <summary>
    /// Compared against Usage.TotalCount by OnUsageTick, which stops the usage timer and raises
    /// LimitReached once the count reaches this value.
    /// </summary>
    public short UsageLimit
    {
      get
      {
        CheckValid();
        return usageLimit;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        usageLimit = value;
        if (usageLimit >= short.MaxValue)
          Features &= ~LicenseFlags.HasUsageLimit;
        else
          Features |= LicenseFlags.HasUsageLimit;
      }
    }

    /// <summary>
    /// Counters are read from and written to the shared UsageTracker only when TracksUsage is set;
    /// otherwise reads give 0 and writes are dropped. The tracker value is narrowed to short on
    /// read.
    /// </summary>
    public short UsageCount
    {
      get
      {
        CheckValid();
        if ((Features & LicenseFlags.TracksUsage) != 0)
          return (short)Usage.TotalCount;
        return 0;
      }
      set
      {
        CheckValid();
        if ((Features & LicenseFlags.TracksUsage) != 0)
          Usage.TotalCount = value;
      }
    }

    /// <summary>
    /// Clamped at zero: a limit of 10 with a count of 12 gives -2 and returns 0. With no limit set
    /// the limit is 32767, so a count of 5 returns 32762.
    /// </summary>
    public short UsageRemaining
    {
      get
      {
        short remaining = (short)(UsageLimit - UsageCount);
        if (remaining < 0)
          remaining = 0;
        return remaining;
      }
    }

    public bool HasUsageLimit
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasUsageLimit) != 0);
      }
    }

    public short HitLimit
    {
      get
      {
        CheckValid();
        return hitLimit;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        hitLimit = value;
        if (hitLimit == short.MaxValue)
          Features &= ~LicenseFlags.HasHitLimit;
        else
          Features |= LicenseFlags.HasHitLimit;
      }
    }

    public bool HasHitLimit
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasHitLimit) != 0);
      }
    }

    public short WarnLimit
    {
      get
      {
        CheckValid();
        return warnLimit;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        warnLimit = value;
        if (warnLimit == short.MaxValue)
          Features &= ~LicenseFlags.HasWarnLimit;
        else
          Features |= LicenseFlags.HasWarnLimit;
      }
    }

    /// <summary>
    /// Backed by Usage.DaysSinceFirstUse, the same value Validate compares with warnLimit to set
    /// WarnLimitReached.
    /// </summary>
    public short WarnCount
    {
      get
      {
        CheckValid();
        if ((Features & LicenseFlags.TracksUsage) != 0)
          return (short)Usage.DaysSinceFirstUse;
        return 0;
      }
      set
      {
        CheckValid();
        if ((Features & LicenseFlags.TracksUsage) != 0)
          Usage.DaysSinceFirstUse = value;
      }
    }

    /// <summary>
    /// Same clamp as UsageRemaining: warnLimit 30 with 31 days since first use returns 0 rather
    /// than -1.
    /// </summary>
    public short WarnRemaining
    {
      get
      {
        short remaining = (short)(WarnLimit - WarnCount);
        if (remaining < 0)
          remaining = 0;
        return remaining;
      }
    }

    public bool HasWarnLimit
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasWarnLimit) != 0);
      }
    }

    public short DayLimit
    {
      get
      {
        CheckValid();
        return dayLimit;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        dayLimit = value;
        if (dayLimit == short.MaxValue)
          Features &= ~LicenseFlags.HasDayLimit;
        else
          Features |= LicenseFlags.HasDayLimit;
      }
    }

    /// <summary>
    /// Backed by Usage.ActiveDays, which Validate compares with dayLimit to set DayLimitReached.
    /// </summary>
    public short DayCount
    {
      get
      {
        CheckValid();
        if ((Features & LicenseFlags.TracksUsage) != 0)
          return (short)Usage.ActiveDays;
        return 0;
      }
      set
      {
        CheckValid();
        if ((Features & LicenseFlags.TracksUsage) != 0)
          Usage.ActiveDays = value;
      }
    }

    /// <summary>
    /// Clamped at zero in the same way; a day limit of 14 with 3 active days gives 11.
    /// </summary>
    public short DaysRemaining
    {
      get
      {
        short remaining = (short)(DayLimit - DayCount);
        if (remaining < 0)
          remaining = 0;
        return remaining;
      }
    }

    public bool HasDayLimit
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasDayLimit) != 0);
      }
    }

    public short FileLimit
    {
      get
      {
        CheckValid();
        return fileLimit;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        fileLimit = value;
        if (fileLimit == short.MaxValue)
          Features &= ~LicenseFlags.HasFileLimit;
        else
          Features |= LicenseFlags.HasFileLimit;
      }
    }

    /// <summary>
    /// Backed by Usage.LaunchCount; each Validate call that passes the clock-rollback check records
    /// one launch before the limits are compared.
    /// </summary>
    public short FileCount
    {
      get
      {
        CheckValid();
        if ((Features & LicenseFlags.TracksUsage) != 0)
          return (short)Usage.LaunchCount;
        return 0;
      }
      set
      {
        CheckValid();
        if ((Features & LicenseFlags.TracksUsage) != 0)
          Usage.LaunchCount = value;
      }
    }

    public short FilesRemaining
    {
      get
      {
        short remaining = (short)(FileLimit - FileCount);
        if (remaining < 0)
          remaining = 0;
        return remaining;
      }
    }

    public bool HasFileLimit
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasFileLimit) != 0);
      }
    }

    /// <summary>
    /// Plain flag properties such as this one follow one pattern: getters verify first, setters
    /// require isEditable and set or clear a single bit in Features without touching any other
    /// field.
    /// </summary>
    public bool IsActive
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.IsActive) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value)
          Features |= LicenseFlags.IsActive;
        else
          Features &= ~LicenseFlags.IsActive;
      }
    }

    public bool IsTrial
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.IsTrial) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value)
          Features |= LicenseFlags.IsTrial;
        else
          Features &= ~LicenseFlags.IsTrial;
      }
    }

    public bool IsOffline
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.IsOffline) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value)
          Features |= LicenseFlags.IsOffline;
        else
          Features &= ~LicenseFlags.IsOffline;
      }
    }

    public bool IsShared
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.IsShared) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value)
          Features |= LicenseFlags.IsShared;
        else
          Features &= ~LicenseFlags.IsShared;
      }
    }

    public bool IsBlocked
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.IsBlocked) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value)
          Features |= LicenseFlags.IsBlocked;
        else
          Features &= ~LicenseFlags.IsBlocked;
      }
    }

    public bool IsSigned
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.IsSigned) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value)
          Features |= LicenseFlags.IsSigned;
        else
          Features &= ~LicenseFlags.IsSigned;
      }
    }

    /// <summary>
    /// Returns false without calling DataProtector when either the licence text or the encoded key
    /// is null or empty; otherwise the answer comes from DataProtector.VerifyLicense with the
    /// decoded SecretKey.
    /// </summary>
    internal bool Verify()
    {
      if (LicenseUtil.IsNullOrEmpty(LicenseKey) || LicenseUtil.IsNullOrEmpty(encodedKey))
      {
        return false;
      }
      return DataProtector.VerifyLicense(this, SecretKey);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Teardown runs only when Validate has moved lastStatus away from NotChecked. The steps go
    /// semaphore, watcher, usage timer, renew thread and then the seat-release call, and any
    /// exception from them is swallowed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      try
      {
        if (disposing && lastStatus != ValidationResult.NotChecked)
        {
          ReleaseLock(true);
          StopWatcher();
          StopUsageTimer();
          StopRenewWorker();
          ReleaseSeat();
        }
      }
      catch { }
    }

    /// <summary>
    /// Rejects arrays longer than 255 bytes because Serialize writes the length in one byte. The
    /// array is stored through LicenseUtil.CopyBytes, and a null or empty value clears HasHash.
    /// </summary>
    internal byte[] HashValue
    {
      get
      {
        CheckValid();
        return hash;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value != null)
        {
          if (value.Length > 255)
            throw new Exception(ResourceStrings.GetString(8369));
        }
        hash = LicenseUtil.CopyBytes(value);
        if (!LicenseUtil.IsNullOrEmpty(hash))
          Features |= LicenseFlags.HasHash;
        else
          Features &= ~LicenseFlags.HasHash;
      }
    }

    /// <summary>
    /// Unlike most Has* properties this looks at the array itself rather than the Features bit, so
    /// a hash filled in by Deserialize from the kind also counts.
    /// </summary>
    internal bool HasHash
    {
      get
      {
        CheckValid();
        return ((hash != null) && (hash.Length > 0));
      }
    }

    /// <summary>
    /// Setting LicenseKind.None clears HasKind, and Serialize then leaves the 4-byte kind field
    /// out.
    /// </summary>
    public LicenseKind Kind
    {
      get
      {
        CheckValid();
        return kind;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        kind = value;
        if (kind != LicenseKind.None)
          Features |= LicenseFlags.HasKind;
        else
          Features &= ~LicenseFlags.HasKind;
      }
    }

    public bool HasKind
    {
      get
      {
        CheckValid();
        return kind != LicenseKind.None;
      }
    }

    public DateTime StartDate
    {
      get
      {
        CheckValid();
        return startDate;
      }
    }

    /// <summary>
    /// Returns 0 for DateTime.MinValue because ToFileTime throws for dates before 1601. The setter
    /// converts through DateTime.FromFileTime, which yields local time, and does not touch
    /// HasStartDate.
    /// </summary>
    public long StartFileTime
    {
      get
      {
        CheckValid();
        if (startDate == DateTime.MinValue)
          return 0;
        else
          return startDate.ToFileTime();
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        startDate = DateTime.FromFileTime(value);
      }
    }

    /// <summary>
    /// Any date below DateTime.MaxValue sets HasEndDate, and Validate then reports Expired once
    /// DateTime.Now passes it.
    /// </summary>
    public DateTime EndDate
    {
      get
      {
        CheckValid();
        return endDate;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        endDate = value;
        if (endDate < DateTime.MaxValue)
          Features |= LicenseFlags.HasEndDate;
        else
          Features &= ~LicenseFlags.HasEndDate;
      }
    }

    /// <summary>
    /// A zero-tick span clears HasDuration; any other value is serialized as its 8-byte tick count.
    /// </summary>
    public TimeSpan Duration
    {
      get
      {
        CheckValid();
        return duration;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        duration = value;
        if (duration.Ticks == 0)
          Features &= ~LicenseFlags.HasDuration;
        else
          Features |= LicenseFlags.HasDuration;
      }
    }

    public bool HasDuration
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasDuration) != 0);
      }
    }

    /// <summary>
    /// DateTime.MinValue when usage is not tracked, otherwise the last use date recorded by the
    /// UsageTracker.
    /// </summary>
    public DateTime LastUsed
    {
      get
      {
        CheckValid();
        if ((Features & LicenseFlags.TracksUsage) != 0)
          return Usage.LastUseDate;
        return DateTime.MinValue;
      }
    }

    public bool HasEndDate
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasEndDate) != 0);
      }
    }

    public string Product
    {
      get
      {
        CheckValid();
        return product;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        product = value;
        if (product != null && product.Length > 0)
          Features |= LicenseFlags.HasProduct;
        else
          Features &= ~LicenseFlags.HasProduct;
      }
    }

    public bool HasProduct
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasProduct) != 0);
      }
    }

    /// <summary>
    /// Null or empty input clears both the field and HasToken; any other array is stored by
    /// reference, not copied.
    /// </summary>
    public byte[] Token
    {
      get
      {
        CheckValid();
        return token;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value == null || value.Length == 0)
        {
          token = null;
          Features &= ~LicenseFlags.HasToken;
        }
        else
        {
          token = value;
          Features |= LicenseFlags.HasToken;
        }
      }
    }

    /// <summary>
    /// The setter ignores null or empty text, so it can never clear the token; assigning Token =
    /// null does that. Non-empty text must be valid base64 or Convert throws FormatException.
    /// </summary>
    public string TokenText
    {
      get
      {
        CheckValid();
        if (HasToken)
          return Convert.ToBase64String(token);
        else
          return string.Empty;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value == null || value.Length == 0)
          return;
        Token = Convert.FromBase64String(value);
      }
    }

    public bool HasToken
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasToken) != 0);
      }
    }

    // compares the token of the license with the token of this machine
    public virtual bool VerifyToken()
    {
      // Length check first, then a byte-by-byte comparison; for example a 16-byte licence token
      // against a 32-byte machine token fails at once. Any exception, including one from a null
      // token, is recorded under TokenMismatch and counts as no match.
      try
      {
        byte[] machineToken = GetMachineToken();
        if (token.Length != machineToken.Length)
          return false;
        for (int n = 0; n < token.Length; n++)
        {
          if (machineToken[n] != token[n])
            return false;
        }
        return true;
      }
      catch (Exception ex)
      {
        errors[ValidationResult.TokenMismatch] = ex;
        return false;
      }
    }

    public bool UseMachineKey
    {
      get { return useMachineKey; }
      set { useMachineKey = value; }
    }

    /// <summary>
    /// Builds the identity bytes compared by VerifyToken and sent to the service. With
    /// UseMachineKey on, the UTF-8 bytes pass through DataProtector.Hash; otherwise the raw bytes
    /// are returned. Virtual so a subclass can supply its own bytes.
    /// </summary>
    public virtual byte[] GetMachineToken()
    {
      string machineText = string.Empty;
      byte[] machineToken = Encoding.UTF8.GetBytes(machineText);
      if (useMachineKey)
        machineToken = DataProtector.Hash(machineToken, 32771u);
      return machineToken;
    }

    /// <summary>
    /// Base64 form of GetMachineToken, with an empty token mapped to an empty string instead of an
    /// empty base64 result.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    public string GetMachineTokenText()
    {
      byte[] machineToken = GetMachineToken();
      if (LicenseUtil.IsNullOrEmpty(machineToken))
        return string.Empty;
      return Convert.ToBase64String(machineToken);
    }

    internal virtual bool CheckEnvironment()
    {
      return true;
    }

    /// <summary>
    /// Builds lastStatus as a bit set, starting from Ok and adding one flag per failed check. An
    /// invalid licence stops at once with Invalid; an exception anywhere replaces every gathered
    /// flag with Error and is stored under ValidationResult.Error.
    /// </summary>
    internal ValidationResult Validate()
    {
      try
      {
        errors.Clear();
        lastStatus = ValidationResult.Ok;
        if (!CheckValid())
        {
          lastStatus |= ValidationResult.Invalid;
          return lastStatus;
        }
        // Refresh runs before the other checks because, when it succeeds, it overwrites lastStatus
        // with Ok; any flags added earlier would be lost.
        if ((Features & LicenseFlags.HasHitLimit) != 0)
          Refresh();
        if (IsDeactivated())
          lastStatus |= ValidationResult.Deactivated;
        if ((Features & LicenseFlags.IsShared) != 0)
          CheckShared();
        if ((Features & LicenseFlags.HasToken) != 0)
        {
          if (!VerifyToken())
            lastStatus |= ValidationResult.TokenMismatch;
        }
        // Compares against local DateTime.Now, so an end date of noon reports Expired from
        // 12:00:01 on the same day.
        if ((Features & LicenseFlags.HasEndDate) != 0)
        {
          if (DateTime.Now > endDate)
            lastStatus |= ValidationResult.Expired;
        }
        if ((Features & LicenseFlags.TracksUsage) != 0)
        {
          // When the tracker reports the clock was turned back, the launch is not recorded and the
          // three usage limits are not checked at all for this run.
          if (Usage.ClockRolledBack)
          {
            lastStatus |= ValidationResult.ClockRolledBack;
          }
          else
          {
            Usage.RecordLaunch();
            if ((Features & LicenseFlags.HasWarnLimit) != 0)
            {
              // Limits are exceeded only when the count is strictly greater: with warnLimit 30,
              // day 30 is still fine and day 31 sets WarnLimitReached.
              if (Usage.DaysSinceFirstUse > warnLimit)
                lastStatus |= ValidationResult.WarnLimitReached;
            }
            if ((Features & LicenseFlags.HasDayLimit) != 0)
            {
              if (Usage.ActiveDays > dayLimit)
                lastStatus |= ValidationResult.DayLimitReached;
            }
            if ((Features & LicenseFlags.HasFileLimit) != 0)
            {
              if (Usage.LaunchCount > fileLimit)
                lastStatus |= ValidationResult.FileLimitReached;
            }
          }
        }
        if ((Features & LicenseFlags.RequiresRefresh) != 0)
        {
          // Allows four hours of early use: with a start of 12:00, a clock reading of 07:00 gives
          // 08:00 > 07:00 and sets NotYetValid, while 09:00 does not.
          if (startDate.AddHours(-4).ToFileTime() > DateTime.Now.ToFileTime())
            lastStatus |= ValidationResult.NotYetValid;
        }
        if ((Features & LicenseFlags.NeedsRenewCheck) != 0)
        {
          if (!CheckRenewal())
            lastStatus |= ValidationResult.RenewFailed;
        }
        // Touches the settings store only after every check has passed without throwing; an
        // exception here still turns the whole result into Error.
        Settings.Initialize();
      }
      catch (Exception ex)
      {
        errors[ValidationResult.Error] = ex;
        lastStatus = ValidationResult.Error;
      }
      return lastStatus;
    }

    /// <summary>
    /// Upper-cases the full assembly name and checks it against a fixed list of suffixes from
    /// ResourceStrings; ResolveHostAssembly skips any assembly that matches one.
    /// </summary>
    private bool IsFrameworkAssembly(string fullName)
    {
      fullName = fullName.ToUpper();
      string[] suffixes = new string[]
      {
        ResourceStrings.GetString(8474),
        ResourceStrings.GetString(8507),
        ResourceStrings.GetString(8540),
        ResourceStrings.GetString(8573),
        ResourceStrings.GetString(8606),
        ResourceStrings.GetString(8639),
        ResourceStrings.GetString(8672),
        ResourceStrings.GetString(8705),
        ResourceStrings.GetString(8738),
        ResourceStrings.GetString(8771)
      };
      foreach (string suffix in suffixes)
      {
        if (fullName.EndsWith(suffix))
          return true;
      }
      return false;
    }

    // looks up the first assembly on the call stack that is not part of the framework
    private void ResolveHostAssembly()
    {
      try
      {
        // The result is cached in hostAssembly, so the stack walk happens only once per instance
        // unless HostAssembly is reset to null. Frames without a method or declaring type are
        // skipped, and any exception leaves hostAssembly as it was, possibly null.
        if (hostAssembly == null)
        {
          StackTrace stackTrace = new StackTrace(false);
          for (int n = 0; n < stackTrace.FrameCount; n++)
          {
            StackFrame frame = stackTrace.GetFrame(n);
            MethodBase methodBase = frame.GetMethod();
            if (methodBase != null)
            {
              Type declaringType = methodBase.DeclaringType;
              if (declaringType != null)
              {
                Assembly testAssembly = declaringType.Assembly;
                if (!IsFrameworkAssembly(testAssembly.GetName().FullName))
                {
                  hostAssembly = testAssembly;
                  return;
                }
              }
            }
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// False when either the expected identity or the host assembly is missing. Exceptions are
    /// stored under AssemblyMismatch and also give false.
    /// </summary>
    internal virtual bool CheckHostAssembly()
    {
      try
      {
        ResolveHostAssembly();
        if (assemblyName != null && hostAssembly != null)
        {
          AssemblyName hostName = hostAssembly.GetName();
          return MatchesAssembly(hostName);
        }
        return false;
      }
      catch (Exception ex)
      {
        errors[ValidationResult.AssemblyMismatch] = ex;
      }
      return false;
    }

    // checks the calling assembly against the assembly identity stored in the license
    internal bool MatchesAssembly(AssemblyName callingName)
    {
      // Only the parts chosen in assemblyMatch are compared. With Name and Major selected, a host
      // at version 2.5 matches a licence for 2.0 of the same name, while 3.0 does not.
      if ((assemblyMatch & AssemblyMatchFlags.Name) != 0)
      {
        if (callingName.Name != assemblyName.Name)
          return false;
      }
      if ((assemblyMatch & AssemblyMatchFlags.Major) != 0)
      {
        if (callingName.Version.Major != assemblyName.Version.Major)
          return false;
      }
      if ((assemblyMatch & AssemblyMatchFlags.Minor) != 0)
      {
        if (callingName.Version.Minor != assemblyName.Version.Minor)
          return false;
      }
      if ((assemblyMatch & AssemblyMatchFlags.Build) != 0)
      {
        if (callingName.Version.Build != assemblyName.Version.Build)
          return false;
      }
      if ((assemblyMatch & AssemblyMatchFlags.Revision) != 0)
      {
        if (callingName.Version.Revision != assemblyName.Version.Revision)
          return false;
      }
      if ((assemblyMatch & AssemblyMatchFlags.PublicKeyToken) != 0)
      {
        // Compares exactly the first 8 bytes of both public key tokens, the standard token length.
        if (!LicenseUtil.AreEqual(callingName.GetPublicKeyToken(), 0, assemblyName.GetPublicKeyToken(), 0, 8))
          return false;
      }
      return true;
    }

    internal virtual bool CheckSignature()
    {
      return false;
    }

    /// <summary>
    /// Returns NameValidator's verdict only when it reports the name as handled; an unhandled name
    /// counts as invalid.
    /// </summary>
    internal bool ValidateName(string name)
    {
      bool handled = false;
      bool valid = NameValidator.Validate(name, true, ref handled);
      if (handled)
        return valid;
      return false;
    }

    internal virtual bool CheckRevocation()
    {
      return false;
    }

    /// <summary>
    /// One-shot handler: the watcher is disposed before StatusChanged is added to lastStatus and
    /// the event is raised, so a later trigger has no watcher to fire through.
    /// </summary>
    internal void OnWatcherTriggered(object sender, EventArgs e)
    {
      StopWatcher();
      lastStatus |= ValidationResult.StatusChanged;
      if (StatusChanged != null)
        StatusChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each tick adds 5 to the total count. With usageLimit 30 the sixth tick brings the count to
    /// 30, which stops the timer, adds LimitReached and raises the LimitReached event once.
    /// </summary>
    internal void OnUsageTick(object sender, EventArgs e)
    {
      Usage.TotalCount += 5;
      if (Usage.TotalCount >= usageLimit)
      {
        StopUsageTimer();
        lastStatus |= ValidationResult.LimitReached;
        if (LimitReached != null)
          LimitReached(this, EventArgs.Empty);
      }
    }

    public event EventHandler StatusChanged;

    private void StopWatcher()
    {
      try
      {
        if (watcher != null)
        {
          watcher.Dispose();
          watcher = null;
        }
      }
      catch { }
    }

    public event EventHandler LimitReached;

    private void StopUsageTimer()
    {
      try
      {
        if (usageTimer != null)
        {
          usageTimer.Dispose();
          usageTimer = null;
        }
      }
      catch { }
    }

    /// <summary>
    /// With release set the semaphore count is raised by one before Close; either way the reference
    /// is cleared so a second call does nothing.
    /// </summary>
    private void ReleaseLock(bool release)
    {
      try
      {
        if (lockSemaphore != null)
        {
          if (release)
            lockSemaphore.Release(1);
          lockSemaphore.Close();
          lockSemaphore = null;
        }
      }
      catch { }
    }

    /// <summary>
    /// Reading Status runs Validate the first time only; afterwards it returns the cached bits
    /// until something sets lastStatus back to NotChecked.
    /// </summary>
    public virtual ValidationResult Status
    {
      get
      {
        EnsureValidated();
        return lastStatus;
      }
    }

    /// <summary>
    /// Uses the dictionary indexer, so asking for a result with no recorded exception throws
    /// KeyNotFoundException instead of returning null.
    /// </summary>
    public Exception GetError(ValidationResult result)
    {
      return errors[result];
    }

    internal void EnsureValidated()
    {
      if (lastStatus == ValidationResult.NotChecked)
        Validate();
    }

    /// <summary>
    /// Created on first access through the virtual CreateUsageTracker, so subclasses can swap the
    /// tracker; the instance persists until the licence text is reset or Import replaces it.
    /// </summary>
    internal UsageTracker Usage
    {
      get
      {
        if (usageData == null)
          usageData = CreateUsageTracker();
        return usageData;
      }
    }

    internal virtual UsageTracker CreateUsageTracker()
    {
      return new UsageTracker(this);
    }

    /// <summary>
    /// Created lazily through the virtual CreateSettingsStore, mirroring Usage; SetValue,
    /// TryGetValue, RemoveValue and ClearValues all go through this property.
    /// </summary>
    internal KeyValueStore Settings
    {
      get
      {
        if (settingsStore == null)
          settingsStore = CreateSettingsStore();
        return settingsStore;
      }
    }

    internal virtual KeyValueStore CreateSettingsStore()
    {
      return new KeyValueStore(this);
    }
    #endregion

    #region Service Calls

    // asks the service for an updated license and takes it over when it is valid
    private void Refresh()
    {
      // The failure flag is set up front and is only removed by the success path, which replaces
      // lastStatus with Ok; any early return or exception leaves RefreshFailed set.
      lastStatus |= ValidationResult.RefreshFailed;
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(8804), ResourceStrings.GetString(8827), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(LicenseKey), Convert.ToBase64String(GetMachineToken()), salt };
        string response = InvokeService(ResourceStrings.GetString(8895), names, values);
        if (!LicenseUtil.IsNullOrEmpty(response))
        {
          response = Decrypt(response);
          if (!LicenseUtil.IsNullOrEmpty(response))
          {
            // The reply is parsed as new licence text under the same encoded key, and its terms
            // are adopted only when that licence passes its own CheckValid.
            License refreshed = new License(response, encodedKey);
            if (refreshed != null)
            {
              if (refreshed.CheckValid())
              {
                // isImporting stays true only around Import so the Dispose inside CopyFrom skips
                // ReleaseSeat; afterwards the adopted text is saved and the deactivation marker is
                // emptied.
                isImporting = true;
                Import(refreshed);
                isImporting = false;
                lastStatus = ValidationResult.Ok;
                Save();
                ClearMarker();
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        errors[ValidationResult.RefreshFailed] = ex;
      }
    }

    private void CheckShared()
    {
      // Pessimistic like Refresh: SharedCheckFailed stays set unless the decrypted reply parses as
      // true. A reply that is not a boolean throws from bool.Parse and is recorded under the same
      // flag.
      lastStatus |= ValidationResult.SharedCheckFailed;
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(8804), ResourceStrings.GetString(8827), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(LicenseKey), Convert.ToBase64String(GetMachineToken()), salt };
        string response = InvokeService(ResourceStrings.GetString(8975), names, values);
        if (!LicenseUtil.IsNullOrEmpty(response))
        {
          response = Decrypt(response);
          if (!LicenseUtil.IsNullOrEmpty(response))
          {
            bool allowed = bool.Parse(response);
            if (allowed)
              lastStatus &= ~ValidationResult.SharedCheckFailed;
          }
        }
      }
      catch (Exception ex)
      {
        errors[ValidationResult.SharedCheckFailed] = ex;
      }
    }

    internal void ReleaseSeat()
    {
      // Skipped while importing and for licences without IsOffline; all failures are swallowed
      // because this runs during Dispose.
      if (isImporting)
        return;
      try
      {
        if ((Features & LicenseFlags.IsOffline) == 0)
          return;
        string[] names = new string[] { ResourceStrings.GetString(8804), ResourceStrings.GetString(8827), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(LicenseKey), Convert.ToBase64String(GetMachineToken()), salt };
        InvokeService(ResourceStrings.GetString(9006), names, values);
      }
      catch { }
    }

    public ActivationResult Activate(string key)
    {
      return Activate(key, string.Empty);
    }

    /// <summary>
    /// Rejects text that is not in activation-key format before any service call. A non-empty
    /// decrypted reply becomes the new LicenseText, which also resets cached status; every other
    /// outcome, including exceptions, returns Failed.
    /// </summary>
    public ActivationResult Activate(string key, string product)
    {
      try
      {
        if (!IsActivationKey(key))
          return ActivationResult.InvalidKey;
        string[] names = new string[] { ResourceStrings.GetString(9027), ResourceStrings.GetString(8827), ResourceStrings.GetString(9040), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(key), Convert.ToBase64String(GetMachineToken()), Encrypt(product), salt };
        string response = InvokeService(ResourceStrings.GetString(9057), names, values);
        response = Decrypt(response);
        if (response != null && response.Length > 0)
        {
          LicenseText = response;
          return ActivationResult.Success;
        }
      }
      catch { }
      return ActivationResult.Failed;
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public string InvokeService(string method, string[] names, string[] values)
    {
      return string.Empty;
    }
    #endregion

    #region Serialization

    /// <summary>
    /// Serialization depends on this flag: when it is set without HasComment, Serialize adds the
    /// signature block and Deserialize expects one whose length comes from the key size.
    /// </summary>
    public bool IsRegistered
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.IsRegistered) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value)
          Features |= LicenseFlags.IsRegistered;
        else
          Features &= ~LicenseFlags.IsRegistered;
      }
    }

    /// <summary>
    /// Reads fields in a fixed order, each present only when its Features bit is set: flags, kind,
    /// start, end, token, the limits, seats, product, signature, assembly identity, publisher,
    /// hash, duration, comment and renew minutes. This order must stay in step with Serialize or
    /// every later field is read from the wrong offset.
    /// </summary>
    internal void Deserialize(byte[] data)
    {
      int offset = 0;
      Features = (LicenseFlags)BitConverter.ToInt32(data, offset);
      offset += 4;
      if ((Features & LicenseFlags.HasKind) != 0)
      {
        kind = (LicenseKind)BitConverter.ToUInt32(data, offset);
        offset += 4;
      }
      if ((Features & LicenseFlags.HasStartDate) != 0)
      {
        // Dates are 8-byte Windows file times converted with DateTime.FromFileTime, so they come
        // back in local time.
        long fileTime = BitConverter.ToInt64(data, offset);
        startDate = DateTime.FromFileTime(fileTime);
        offset += 8;
      }
      if ((Features & LicenseFlags.HasEndDate) != 0)
      {
        long fileTime = BitConverter.ToInt64(data, offset);
        endDate = DateTime.FromFileTime(fileTime);
        offset += 8;
      }
      if ((Features & LicenseFlags.HasToken) != 0)
      {
        int tokenLength = BitConverter.ToInt16(data, offset);
        offset += 2;
        token = new byte[tokenLength];
        Buffer.BlockCopy(data, offset, token, 0, tokenLength);
        offset += tokenLength;
      }
      if ((Features & LicenseFlags.HasHitLimit) != 0)
      {
        hitLimit = BitConverter.ToInt16(data, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasWarnLimit) != 0)
      {
        warnLimit = BitConverter.ToInt16(data, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasDayLimit) != 0)
      {
        dayLimit = BitConverter.ToInt16(data, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasFileLimit) != 0)
      {
        fileLimit = BitConverter.ToInt16(data, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasDaysLimit) != 0)
      {
        // One byte only, matching the single byte Serialize writes for daysLimit.
        daysLimit = data[offset];
        offset++;
      }
      if ((Features & LicenseFlags.HasGraceDays) != 0)
      {
        graceDays = BitConverter.ToInt16(data, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasUsageLimit) != 0)
      {
        usageLimit = BitConverter.ToInt16(data, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasSeats) != 0)
      {
        seats = BitConverter.ToInt16(data, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasProduct) != 0)
      {
        int productLength = BitConverter.ToUInt16(data, offset);
        offset += 2;
        if (productLength > 0)
        {
          product = Encoding.UTF8.GetString(data, offset, productLength);
          offset += productLength;
        }
      }
      if ((Features & LicenseFlags.IsRegistered) != 0 && (Features & LicenseFlags.HasComment) == 0)
      {
        // Signature length is the key size in bits divided by 8, so a 512-bit key means a 64-byte
        // signature block.
        int keySize = DataProtector.GetKeySize(SecretKey);
        Signature = new byte[keySize / 8];
        Buffer.BlockCopy(data, offset, Signature, 0, keySize / 8);
        offset += keySize / 8;
      }
      if ((Features & LicenseFlags.HasAssemblyIdentity) != 0)
      {
        assemblyName = new AssemblyName();
        // The stream starts at the current offset, so its Position after reading is the number of
        // bytes the identity block used, which is then added to offset.
        MemoryStream stream = new MemoryStream(data, offset, data.Length - offset, false);
        BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
        assemblyMatch = (AssemblyMatchFlags)reader.ReadByte();
        if ((assemblyMatch & AssemblyMatchFlags.Name) != 0)
          assemblyName.Name = reader.ReadString();
        // Parts not selected in the match flags stay int.MaxValue, which Serialize later treats as
        // absent and does not mark for matching again.
        int major = int.MaxValue;
        int minor = int.MaxValue;
        int build = int.MaxValue;
        int revision = int.MaxValue;
        if ((assemblyMatch & AssemblyMatchFlags.Major) != 0)
          major = reader.ReadInt32();
        if ((assemblyMatch & AssemblyMatchFlags.Minor) != 0)
          minor = reader.ReadInt32();
        if ((assemblyMatch & AssemblyMatchFlags.Build) != 0)
          build = reader.ReadInt32();
        if ((assemblyMatch & AssemblyMatchFlags.Revision) != 0)
          revision = reader.ReadInt32();
        assemblyName.Version = new Version(major, minor, build, revision);
        if ((assemblyMatch & AssemblyMatchFlags.PublicKeyToken) != 0)
        {
          byte[] publicKeyToken = reader.ReadBytes(8);
          if (publicKeyToken != null)
            assemblyName.SetPublicKeyToken(publicKeyToken);
        }
        offset += (int)stream.Position;
      }
      if ((Features & LicenseFlags.HasPublisher) != 0)
      {
        int publisherLength = BitConverter.ToUInt16(data, offset);
        offset += 2;
        if (publisherLength > 0)
        {
          publisherName = Encoding.UTF8.GetString(data, offset, publisherLength);
          offset += publisherLength;
        }
      }
      // The hash carries a one-byte length prefix. When no explicit kind was stored the kind is
      // derived from the hash; when a kind exists without a hash, the hash becomes the kind's
      // bytes from BitConverter.
      if ((Features & LicenseFlags.HasHash) != 0)
      {
        int hashLength = data[offset];
        offset++;
        hash = new byte[hashLength];
        Array.Copy(data, offset, hash, 0, hashLength);
        offset += hashLength;
        if ((Features & LicenseFlags.HasKind) == 0)
          kind = LicenseUtil.KindFromHash(hash);
      }
      else if (kind != LicenseKind.None)
      {
        hash = BitConverter.GetBytes((uint)kind);
      }
      if ((Features & LicenseFlags.HasDuration) != 0)
      {
        duration = new TimeSpan(BitConverter.ToInt64(data, offset));
        offset += 8;
      }
      if ((Features & LicenseFlags.HasComment) != 0)
      {
        int commentLength = BitConverter.ToUInt16(data, offset);
        offset += 2;
        if (commentLength > 0)
        {
          comment = Encoding.UTF8.GetString(data, offset, commentLength);
          offset += commentLength;
        }
      }
      if ((Features & LicenseFlags.HasRenewMinutes) != 0)
      {
        renewMinutes = BitConverter.ToInt32(data, offset);
        offset += 4;
      }
      // Kept for CreateDeactivationCode, which checksums and embeds exactly these bytes.
      rawData = data;
    }

    public string Comment
    {
      get
      {
        CheckValid();
        return comment;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        comment = value;
        if (comment != null && comment.Length > 0)
          Features |= LicenseFlags.HasComment;
        else
          Features &= ~LicenseFlags.HasComment;
      }
    }

    /// <summary>
    /// A licence with HasComment exports the comment itself. Otherwise it encodes only when a
    /// signature exists: flags are temporarily switched to the unsigned trial form, the body is
    /// serialized, and a 64-bit key selects the short encoding. The finally block restores Features
    /// on every path; any failure returns an empty string.
    /// </summary>
    public string Export()
    {
      CheckValid();
      try
      {
        if ((Features & LicenseFlags.HasComment) != 0)
          return comment;
        LicenseFlags savedFeatures = Features;
        try
        {
          if (Signature != null)
          {
            Features &= ~(LicenseFlags.IsActive | LicenseFlags.IsRegistered);
            Features |= LicenseFlags.IsTrial;
            byte[] data = Serialize();
            byte[] flags = BitConverter.GetBytes((int)Features);
            flags.CopyTo(data, 0);
            return DataProtector.GetKeySize(SecretKey) == 64 ? DataProtector.EncodeShort(data, Signature) : DataProtector.Encode(data, Signature);
          }
        }
        finally
        {
          Features = savedFeatures;
        }
      }
      catch { }
      return string.Empty;
    }

    internal byte[] Serialize()
    {
      // Two passes: first the total size is summed from the Features bits, then each field is
      // copied in at a running offset. Both passes and Deserialize must list fields in the same
      // order.
      int size = 4;
      if ((Features & LicenseFlags.HasKind) != 0)
        size += 4;
      // When registered and no signature exists yet, the method calls itself with IsActive and
      // IsRegistered cleared and IsTrial set, so the inner call takes no signature branch and
      // yields the unsigned bytes that DataProtector.Sign signs.
      if ((Features & LicenseFlags.IsRegistered) != 0 && (Features & LicenseFlags.HasComment) == 0)
      {
        LicenseFlags savedFeatures = Features;
        Features &= ~LicenseFlags.IsActive;
        Features &= ~LicenseFlags.IsRegistered;
        Features |= LicenseFlags.IsTrial;
        if (Signature == null)
        {
          byte[] unsigned = Serialize();
          Signature = DataProtector.Sign(SecretKey, unsigned);
        }
        // The saved flags are put back with IsRegistered forced on, so the signature is written in
        // the second pass.
        Features = savedFeatures | LicenseFlags.IsRegistered;
        size += Signature.Length;
      }
      if ((Features & LicenseFlags.HasStartDate) != 0)
        size += 8;
      if ((Features & LicenseFlags.HasEndDate) != 0)
        size += 8;
      if ((Features & LicenseFlags.HasToken) != 0)
        size += token.Length + 2;
      byte[] productBlock = null;
      if ((Features & LicenseFlags.HasProduct) != 0)
      {
        byte[] productBytes = Encoding.UTF8.GetBytes(product);
        byte[] productLength = BitConverter.GetBytes((ushort)productBytes.Length);
        productBlock = new byte[productBytes.Length + 2];
        productLength.CopyTo(productBlock, 0);
        productBytes.CopyTo(productBlock, 2);
        size += productBlock.Length;
      }
      if ((Features & LicenseFlags.HasHitLimit) != 0)
        size += 2;
      if ((Features & LicenseFlags.HasDayLimit) != 0)
        size += 2;
      if ((Features & LicenseFlags.HasWarnLimit) != 0)
        size += 2;
      if ((Features & LicenseFlags.HasFileLimit) != 0)
        size += 2;
      if ((Features & LicenseFlags.HasDaysLimit) != 0)
        size++;
      if ((Features & LicenseFlags.HasGraceDays) != 0)
        size += 2;
      if ((Features & LicenseFlags.HasUsageLimit) != 0)
        size += 2;
      if ((Features & LicenseFlags.HasSeats) != 0)
        size += 2;

      byte[] identityBlock = null;
      if ((Features & LicenseFlags.HasAssemblyIdentity) != 0)
      {
        // The match flags are rebuilt from assemblyName on every call rather than trusted from an
        // earlier Deserialize, so the written block always describes the current identity.
        assemblyMatch = AssemblyMatchFlags.None;
        if (assemblyName != null)
        {
          if (!LicenseUtil.IsNullOrEmpty(assemblyName.Name))
            assemblyMatch |= AssemblyMatchFlags.Name;
          // System.Version reports -1 for unset build and revision numbers, and Deserialize uses
          // int.MaxValue for unselected parts; both fall outside this range and are not marked for
          // matching.
          if (assemblyName.Version.Major < int.MaxValue)
          {
            if (assemblyName.Version.Major >= 0)
              assemblyMatch |= AssemblyMatchFlags.Major;
          }
          if (assemblyName.Version.Minor < int.MaxValue)
          {
            if (assemblyName.Version.Minor >= 0)
              assemblyMatch |= AssemblyMatchFlags.Minor;
          }
          if (assemblyName.Version.Build < int.MaxValue)
          {
            if (assemblyName.Version.Build >= 0)
              assemblyMatch |= AssemblyMatchFlags.Build;
          }
          if (assemblyName.Version.Revision < int.MaxValue)
          {
            if (assemblyName.Version.Revision >= 0)
              assemblyMatch |= AssemblyMatchFlags.Revision;
          }
          if (!LicenseUtil.IsNullOrEmpty(assemblyName.GetPublicKeyToken()))
            assemblyMatch |= AssemblyMatchFlags.PublicKeyToken;
        }
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
        writer.Write((byte)assemblyMatch);
        // BinaryWriter writes the name with a length prefix that BinaryReader.ReadString reads
        // back; the public key token is written raw, and Deserialize reads exactly 8 bytes for it.
        if ((assemblyMatch & AssemblyMatchFlags.Name) != 0)
          writer.Write(assemblyName.Name);
        if ((assemblyMatch & AssemblyMatchFlags.Major) != 0)
          writer.Write(assemblyName.Version.Major);
        if ((assemblyMatch & AssemblyMatchFlags.Minor) != 0)
          writer.Write(assemblyName.Version.Minor);
        if ((assemblyMatch & AssemblyMatchFlags.Build) != 0)
          writer.Write(assemblyName.Version.Build);
        if ((assemblyMatch & AssemblyMatchFlags.Revision) != 0)
          writer.Write(assemblyName.Version.Revision);
        if ((assemblyMatch & AssemblyMatchFlags.PublicKeyToken) != 0)
        {
          byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
          if (publicKeyToken == null)
            publicKeyToken = new byte[0];
          writer.Write(publicKeyToken);
        }
        identityBlock = stream.ToArray();
        size += identityBlock.Length;
        writer.Close();
      }

      byte[] publisherBlock = null;
      if ((Features & LicenseFlags.HasPublisher) != 0)
      {
        byte[] publisherBytes = Encoding.UTF8.GetBytes(publisherName);
        byte[] publisherLength = BitConverter.GetBytes((ushort)publisherBytes.Length);
        publisherBlock = new byte[publisherBytes.Length + 2];
        publisherLength.CopyTo(publisherBlock, 0);
        publisherBytes.CopyTo(publisherBlock, 2);
        size += publisherBlock.Length;
      }
      if ((Features & LicenseFlags.HasHash) != 0)
        size += hash.Length + 1;
      if ((Features & LicenseFlags.HasDuration) != 0)
        size += 8;
      byte[] commentBlock = null;
      if ((Features & LicenseFlags.HasComment) != 0)
      {
        byte[] commentBytes = Encoding.UTF8.GetBytes(comment);
        byte[] commentLength = BitConverter.GetBytes((ushort)commentBytes.Length);
        commentBlock = new byte[commentBytes.Length + 2];
        commentLength.CopyTo(commentBlock, 0);
        commentBytes.CopyTo(commentBlock, 2);
        size += commentBlock.Length;
      }
      if ((Features & LicenseFlags.HasRenewMinutes) != 0)
        size += 4;

      // From here the fields are copied in the order Deserialize reads them. Limits follow the
      // order hit, warn, day, file, which differs from the size pass but adds up to the same
      // total.
      byte[] buffer = new byte[size];
      int offset = 0;
      BitConverter.GetBytes((int)Features).CopyTo(buffer, offset);
      offset += 4;
      if ((Features & LicenseFlags.HasKind) != 0)
      {
        BitConverter.GetBytes((int)kind).CopyTo(buffer, offset);
        offset += 4;
      }
      if ((Features & LicenseFlags.HasStartDate) != 0)
      {
        BitConverter.GetBytes(startDate.ToFileTime()).CopyTo(buffer, offset);
        offset += 8;
      }
      if ((Features & LicenseFlags.HasEndDate) != 0)
      {
        BitConverter.GetBytes(endDate.ToFileTime()).CopyTo(buffer, offset);
        offset += 8;
      }
      if ((Features & LicenseFlags.HasToken) != 0)
      {
        BitConverter.GetBytes((short)token.Length).CopyTo(buffer, offset);
        offset += 2;
        token.CopyTo(buffer, offset);
        offset += token.Length;
      }
      if ((Features & LicenseFlags.HasHitLimit) != 0)
      {
        BitConverter.GetBytes(hitLimit).CopyTo(buffer, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasWarnLimit) != 0)
      {
        BitConverter.GetBytes(warnLimit).CopyTo(buffer, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasDayLimit) != 0)
      {
        BitConverter.GetBytes(dayLimit).CopyTo(buffer, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasFileLimit) != 0)
      {
        BitConverter.GetBytes(fileLimit).CopyTo(buffer, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasDaysLimit) != 0)
      {
        buffer[offset] = (byte)daysLimit;
        offset++;
      }
      if ((Features & LicenseFlags.HasGraceDays) != 0)
      {
        BitConverter.GetBytes(graceDays).CopyTo(buffer, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasUsageLimit) != 0)
      {
        BitConverter.GetBytes(usageLimit).CopyTo(buffer, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasSeats) != 0)
      {
        BitConverter.GetBytes(seats).CopyTo(buffer, offset);
        offset += 2;
      }
      if ((Features & LicenseFlags.HasProduct) != 0)
      {
        productBlock.CopyTo(buffer, offset);
        offset += productBlock.Length;
      }
      // The signature is copied only when one exists; the size pass already reserved its bytes
      // whenever IsRegistered was set without HasComment.
      if ((Features & LicenseFlags.IsRegistered) != 0 && Signature != null && Signature.Length > 0)
      {
        Signature.CopyTo(buffer, offset);
        offset += Signature.Length;
      }
      if ((Features & LicenseFlags.HasAssemblyIdentity) != 0)
      {
        identityBlock.CopyTo(buffer, offset);
        offset += identityBlock.Length;
      }
      if ((Features & LicenseFlags.HasPublisher) != 0)
      {
        publisherBlock.CopyTo(buffer, offset);
        offset += publisherBlock.Length;
      }
      if ((Features & LicenseFlags.HasHash) != 0)
      {
        buffer[offset] = (byte)hash.Length;
        offset++;
        hash.CopyTo(buffer, offset);
        offset += hash.Length;
      }
      if ((Features & LicenseFlags.HasDuration) != 0)
      {
        BitConverter.GetBytes(duration.Ticks).CopyTo(buffer, offset);
        offset += 8;
      }
      if ((Features & LicenseFlags.HasComment) != 0)
      {
        commentBlock.CopyTo(buffer, offset);
        offset += commentBlock.Length;
      }
      if ((Features & LicenseFlags.HasRenewMinutes) != 0)
      {
        BitConverter.GetBytes(renewMinutes).CopyTo(buffer, offset);
        offset += 4;
      }
      return buffer;
    }

    [ComVisible(false)]
    public AssemblyName AssemblyIdentity
    {
      get
      {
        CheckValid();
        return assemblyName;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        assemblyName = value;
        if (value == null)
          Features &= ~LicenseFlags.HasAssemblyIdentity;
        else
          Features |= LicenseFlags.HasAssemblyIdentity;
      }
    }

    [ComVisible(false)]
    public bool HasAssemblyIdentity
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasAssemblyIdentity) != 0);
      }
    }

    [ComVisible(false)]
    public bool StrictAssemblyMatch
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.StrictAssemblyMatch) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (!value)
          Features &= ~LicenseFlags.StrictAssemblyMatch;
        else
          Features |= LicenseFlags.StrictAssemblyMatch;
      }
    }

    public Assembly HostAssembly
    {
      get { return hostAssembly; }
      set { hostAssembly = value; }
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public virtual void Import(License other)
    {
      CopyFrom(other);
      LicenseKey = other.LicenseKey;
      usageData = other.usageData;
      if (usageData != null)
        usageData.store = this;
      settingsStore = other.settingsStore;
      if (settingsStore != null)
        settingsStore.store = this;
      lastStatus = other.lastStatus;
      TransferResources(other);
    }

    /// <summary>
    /// Moves each handle and nulls it on the source, so disposing the other instance afterwards
    /// cannot stop resources now owned here.
    /// </summary>
    private void TransferResources(License other)
    {
      lockSemaphore = other.lockSemaphore;
      other.lockSemaphore = null;
      watcher = other.watcher;
      other.watcher = null;
      usageTimer = other.usageTimer;
      other.usageTimer = null;
      stopEvent = other.stopEvent;
      worker = other.worker;
      other.stopEvent = null;
      other.worker = null;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void CopyFrom(License other)
    {
      Features = other.Features;
      kind = other.kind;
      hash = LicenseUtil.CloneBytes(other.hash);
      startDate = other.startDate;
      endDate = other.endDate;
      token = other.token;
      hitLimit = other.hitLimit;
      product = other.product;
      Signature = other.Signature;
      warnLimit = other.warnLimit;
      dayLimit = other.dayLimit;
      fileLimit = other.fileLimit;
      daysLimit = other.daysLimit;
      graceDays = other.graceDays;
      usageLimit = other.usageLimit;
      seats = other.seats;
      publisherName = other.publisherName;
      duration = other.duration;
      renewMinutes = other.renewMinutes;
      if (other.assemblyName == null)
        assemblyName = null;
      else
        assemblyName = other.assemblyName.Clone() as AssemblyName;
      Dispose(true);
    }
    #endregion

    #region Storage

    /// <summary>
    /// Changing the source resets both cached results, so the next check verifies again against the
    /// newly chosen storage.
    /// </summary>
    public LicenseSource Source
    {
      get { return source; }
      set
      {
        source = value;
        lastStatus = ValidationResult.NotChecked;
        status = LicenseStatus.Unknown;
        Dispose();
      }
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public virtual bool Load()
    {
      bool loaded = false;
      try
      {
        if (source == LicenseSource.Resource)
        {
          string name = resourceName;
          ResolveHostAssembly();
          // A name without a comma names a manifest resource stream; a name with one is split into
          // a ResourceManager base name, with a fixed substring removed, and the resource key
          // after the comma.
          int separator = name.IndexOf(',');
          if (separator == -1)
          {
            Stream stream = hostAssembly.GetManifestResourceStream(name);
            if (stream != null)
            {
              StreamReader reader = new StreamReader(stream, Encoding.UTF8);
              LicenseText = reader.ReadToEnd();
              reader.Close();
              stream.Close();
              loaded = true;
            }
          }
          else
          {
            string baseName = name.Substring(0, separator);
            baseName = baseName.Replace(ResourceStrings.GetString(9086), "");
            string resourceKey = name.Substring(separator + 1);
            ResourceManager manager = new ResourceManager(baseName, hostAssembly);
            LicenseText = manager.GetObject(resourceKey) as string;
            manager.ReleaseAllResources();
            loaded = true;
          }
        }
        if (source == LicenseSource.IsolatedStorage)
        {
          string fileName = StoreName.Trim('{', '}');
          try
          {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
              using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Open, store))
              {
                StreamReader reader = new StreamReader(stream);
                LicenseText = reader.ReadToEnd();
                if (!string.IsNullOrEmpty(LicenseText))
                  loaded = true;
                reader.Close();
              }
            }
          }
          catch { }
        }
      }
      catch { }
      return loaded;
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public virtual bool Save()
    {
      bool saved = false;
      try
      {
        if (source == LicenseSource.Resource)
          throw new InvalidOperationException(ResourceStrings.GetString(9183));
        if (source == LicenseSource.IsolatedStorage)
        {
          string fileName = StoreName.Trim('{', '}');
          try
          {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
              using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Create, store))
              {
                StreamWriter writer = new StreamWriter(stream);
                writer.Write(LicenseKey);
                writer.Close();
                saved = true;
              }
            }
          }
          catch { }
        }
      }
      catch { }
      return saved;
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public virtual bool ResetStore()
    {
      try
      {
        if (source == LicenseSource.IsolatedStorage)
        {
          string fileName = StoreName.Trim('{', '}');
          try
          {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
              using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Create, store))
              {
              }
            }
          }
          catch { }
        }
      }
      catch { }
      return false;
    }

    public string ResourceName
    {
      get { return resourceName; }
      set { resourceName = value; }
    }

    /// <summary>
    /// An empty or null store name is replaced on first read by a name hashed from encodedKey, and
    /// that name is cached in storeName.
    /// </summary>
    public string StoreName
    {
      get
      {
        if (storeName == null || storeName.Length == 0)
          storeName = DefaultStoreName();
        return storeName;
      }
      set { storeName = value; }
    }

    private string DefaultStoreName()
    {
      try
      {
        return LicenseUtil.GetHashName(encodedKey);
      }
      catch { }
      return string.Empty;
    }

    /// <summary>
    /// Null or empty input throws before anything changes. Otherwise the cached results are reset
    /// first; only input that decodes to non-empty base64 replaces both SecretKey and encodedKey,
    /// while invalid base64 leaves SecretKey null and the previous encodedKey text in place.
    /// </summary>
    public string EncodedKey
    {
      get { return encodedKey; }
      set
      {
        if (LicenseUtil.IsNullOrEmpty(value))
          throw new ArgumentException(ResourceStrings.GetString(9296));
        lastStatus = ValidationResult.NotChecked;
        status = LicenseStatus.Unknown;
        Dispose();
        try
        {
          if (value == null)
            value = string.Empty;
          value = value.Trim();
          byte[] key = Convert.FromBase64String(value);
          if (!LicenseUtil.IsNullOrEmpty(key))
          {
            SecretKey = key;
            encodedKey = value;
          }
        }
        catch
        {
          SecretKey = null;
        }
      }
    }
    #endregion

    #region Checks

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public bool IsRestricted()
    {
      CheckValid();
      if (status != LicenseStatus.Valid)
        return true;
      return ((Features & LicenseFlags.TracksUsage) != 0);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public bool HasIssues()
    {
      if (Status != ValidationResult.Ok)
        return true;
      return ((lastStatus & ValidationResult.Warning) != 0);
    }

    public EncryptionMode Encryption
    {
      get { return encryption; }
      set { encryption = value; }
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public string Encrypt(string text)
    {
      if (encryption == EncryptionMode.None)
        return text;
      if (LicenseUtil.IsNullOrEmpty(text))
        return string.Empty;
      byte[] data = Encoding.UTF8.GetBytes(text);
      if (encryption == EncryptionMode.Encrypted)
      {
        byte[] checksum = DataProtector.Hash(data, 32771u);
        byte[] cipher = SymmetricCipher.Encrypt(data, SecretKey);
        byte[] combined = LicenseUtil.Concat(new byte[][] { checksum, cipher });
        return Convert.ToBase64String(combined);
      }
      LicenseUtil.Scramble(data);
      return Convert.ToBase64String(data);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public string Decrypt(string text)
    {
      if (encryption == EncryptionMode.None)
        return text;
      if (LicenseUtil.IsNullOrEmpty(text))
        return string.Empty;
      string result = null;
      byte[] data = Convert.FromBase64String(text);
      if (encryption == EncryptionMode.Encrypted)
      {
        byte[] checksum, cipher;
        LicenseUtil.Split(data, out checksum, out cipher, 16);
        byte[] plain = SymmetricCipher.Decrypt(cipher, SecretKey);
        byte[] expected = DataProtector.Hash(plain, 32771u);
        if (LicenseUtil.AreEqual(checksum, 0, expected, 0, 16))
          result = Encoding.UTF8.GetString(plain, 0, plain.Length);
        return result;
      }
      LicenseUtil.Scramble(data);
      return Encoding.UTF8.GetString(data, 0, data.Length);
    }

    /// <summary>
    /// Format test only: exact length plus a successful key-string decode. It says nothing about
    /// whether the key is genuine.
    /// </summary>
    internal static bool IsKeyFormat(string text)
    {
      if (text == null)
        return false;
      if (text.Length != KeyLength)
        return false;
      byte[] data = LicenseUtil.FromKeyString(text);
      if (data == null)
        return false;
      return true;
    }

    public static bool IsActivationKey(string text)
    {
      return IsKeyFormat(text);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public bool IsKind(LicenseKind requested, bool orHigher)
    {
      if (!isEditable)
      {
        if (!CheckValid())
          return false;
      }
      if (kind == LicenseKind.None)
        return false;
      return (kind & requested) != 0 || orHigher && (int)kind > (int)requested;
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public bool HasFeature(int feature)
    {
      return HasFeature(feature, false);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public bool HasFeature(int feature, bool orHigher)
    {
      if (!isEditable)
      {
        if (!CheckValid())
          return false;
      }
      if (hash == null)
        return false;
      try
      {
        feature--;
        int byteIndex = feature / 8;
        int bitIndex = feature % 8;
        if (byteIndex >= hash.Length)
          return false;
        bool found = (hash[byteIndex] & 1 << bitIndex) > 0;
        if (found)
          return found;
        if (orHigher)
        {
          int mask = 1 << bitIndex;
          // Since the requested bit is known to be clear here, a byte value above the mask can
          // only come from a higher bit in that byte.
          if (hash[byteIndex] > mask)
            return true;
          for (int n = byteIndex + 1; n < hash.Length; n++)
          {
            if (hash[n] != 0)
              return true;
          }
        }
      }
      catch { }
      return false;
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public bool Register(string serial, string product)
    {
      if (serial == null)
        throw new ArgumentNullException(ResourceStrings.GetString(9373));
      if (product == null)
        product = string.Empty;
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(9373), ResourceStrings.GetString(9040), ResourceStrings.GetString(8827), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(serial), Encrypt(product), GetMachineTokenText(), salt };
        string response = InvokeService(ResourceStrings.GetString(9396), names, values);
        response = Decrypt(response);
        if (response != null && response.Length > 0)
        {
          LicenseText = response;
          return true;
        }
      }
      catch { }
      return false;
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public string ToBase64(byte[] data)
    {
      return Convert.ToBase64String(data);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public byte[] FromBase64(string text)
    {
      return Convert.FromBase64String(text);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public string ToKeyString(byte[] data)
    {
      return LicenseUtil.ToKeyString(data);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    public byte[] FromKeyString(string text)
    {
      return LicenseUtil.FromKeyString(text);
    }

    /// <summary>
    /// Returns null when the input is not valid base64; the key-string helper below does the
    /// reverse conversion and also returns null on failure.
    /// </summary>
    public string Base64ToKeyString(string base64)
    {
      string result = null;
      try
      {
        byte[] data = Convert.FromBase64String(base64);
        if (data != null)
          result = LicenseUtil.ToKeyString(data);
      }
      catch { }
      return result;
    }

    public string KeyStringToBase64(string keyString)
    {
      string result = null;
      try
      {
        byte[] data = LicenseUtil.FromKeyString(keyString);
        if (data != null)
          result = Convert.ToBase64String(data);
      }
      catch { }
      return result;
    }

    /// <summary>
    /// Has effect only for licences that track usage; the tracker decides what a reset clears.
    /// </summary>
    public void ResetUsage()
    {
      CheckValid();
      if ((Features & LicenseFlags.TracksUsage) != 0)
        Usage.Reset();
    }

    public bool IsClockRolledBack()
    {
      CheckValid();
      if ((Features & LicenseFlags.TracksUsage) != 0)
        return Usage.ClockRolledBack;
      return false;
    }

    public bool IsServiceAvailable()
    {
      bool available = true;
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(8804), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(LicenseKey), salt };
        string response = InvokeService(ResourceStrings.GetString(9439), names, values);
        if (!LicenseUtil.IsNullOrEmpty(response))
        {
          response = Decrypt(response);
          if (!LicenseUtil.IsNullOrEmpty(response))
            available = bool.Parse(response);
        }
      }
      catch { }
      return available;
    }

    public int GetActivationCount()
    {
      int count = int.MaxValue;
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(8804), ResourceStrings.GetString(8827), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(LicenseKey), Convert.ToBase64String(GetMachineToken()), salt };
        string response = InvokeService(ResourceStrings.GetString(9474), names, values);
        if (!LicenseUtil.IsNullOrEmpty(response))
        {
          response = Decrypt(response);
          if (!LicenseUtil.IsNullOrEmpty(response))
            count = int.Parse(response);
        }
      }
      catch { }
      return count;
    }

    public bool IsRevoked()
    {
      bool revoked = false;
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(8804), ResourceStrings.GetString(8827), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(LicenseKey), Convert.ToBase64String(GetMachineToken()), salt };
        string response = InvokeService(ResourceStrings.GetString(9525), names, values);
        if (!LicenseUtil.IsNullOrEmpty(response))
        {
          response = Decrypt(response);
          if (!LicenseUtil.IsNullOrEmpty(response))
            revoked = bool.Parse(response);
        }
      }
      catch { }
      return revoked;
    }
    #endregion

    #region Deactivation

    public string Deactivate()
    {
      bool released = false;
      try
      {
        CheckValid();
        if (WriteMarker())
        {
          string[] names = new string[] { ResourceStrings.GetString(8804), ResourceStrings.GetString(8827), ResourceStrings.GetString(8862) };
          string[] values = new string[] { Encrypt(LicenseKey), Convert.ToBase64String(GetMachineToken()), salt };
          string response = InvokeService(ResourceStrings.GetString(9006), names, values);
          if (!LicenseUtil.IsNullOrEmpty(response))
          {
            response = Decrypt(response);
            if (!LicenseUtil.IsNullOrEmpty(response))
              released = bool.Parse(response);
          }
        }
      }
      catch { }
      if (released)
        return CreateDeactivationCode();
      return null;
    }

    public string DeactivateOffline()
    {
      try
      {
        CheckValid();
        if (WriteMarker())
          return CreateDeactivationCode();
      }
      catch { }
      return null;
    }

    internal string CreateDeactivationCode()
    {
      try
      {
        byte[] checksum = DataProtector.Hash(new byte[][] { rawData, SecretKey }, 32771u);
        checksum = LicenseUtil.Truncate(checksum);
        byte[] data = LicenseUtil.Concat(new byte[][] { checksum, rawData });
        string code = LicenseUtil.ToKeyString(data);
        code = LicenseUtil.FormatGroups(code, ResourceStrings.GetString(7748), 5);
        return code;
      }
      catch
      {
        return null;
      }
    }

    internal bool LoadFromCode(string code)
    {
      try
      {
        byte[] data = LicenseUtil.FromKeyString(code);
        byte[] checksum = new byte[8];
        Buffer.BlockCopy(data, 0, checksum, 0, 8);
        byte[] content = new byte[data.Length - 8];
        Buffer.BlockCopy(data, 8, content, 0, content.Length);
        byte[] expected = DataProtector.Hash(new byte[][] { content, SecretKey }, 32771u);
        expected = LicenseUtil.Truncate(expected);
        if (!LicenseUtil.AreEqual(checksum, 0, expected, 0, checksum.Length))
          return false;
        Deserialize(content);
        LicenseKey = string.Empty;
        lastStatus = ValidationResult.Ok;
        status = LicenseStatus.Valid;
        return true;
      }
      catch
      {
        return false;
      }
    }

    private void EnsureStoreKey()
    {
      if (storeKey == null)
        storeKey = LicenseUtil.GetHashName(LicenseKey, true);
    }

    internal bool IsDeactivated()
    {
      EnsureStoreKey();
      try
      {
        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
        {
          using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(storeKey, FileMode.Open, store))
          {
            StreamReader reader = new StreamReader(stream);
            string content = reader.ReadToEnd();
            reader.Close();
            return content == storeKey;
          }
        }
      }
      catch { }
      return false;
    }

    internal bool WriteMarker()
    {
      EnsureStoreKey();
      try
      {
        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
        {
          using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(storeKey, FileMode.Create, store))
          {
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(storeKey);
            writer.Close();
            return true;
          }
        }
      }
      catch { }
      return false;
    }

    public bool ClearMarker()
    {
      EnsureStoreKey();
      try
      {
        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
        {
          using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(storeKey, FileMode.Create, store))
          {
            return true;
          }
        }
      }
      catch { }
      return false;
    }
    #endregion

    #region Service Queries

    public Exception TestService()
    {
      Exception error = null;
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(8862) };
        string[] values = new string[] { salt };
        string response = InvokeService(ResourceStrings.GetString(9562), names, values);
        if (LicenseUtil.IsNullOrEmpty(response))
          error = new Exception(ResourceStrings.GetString(9599));
        else if (response == ResourceStrings.GetString(9626))
          error = new Exception(ResourceStrings.GetString(9599));
        else if (response == ResourceStrings.GetString(9637))
          error = null;
        else
          error = new Exception(response);
      }
      catch (Exception ex)
      {
        error = ex;
      }
      return error;
    }

    public bool CanTransfer()
    {
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(8804), ResourceStrings.GetString(8827), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(LicenseKey), Convert.ToBase64String(GetMachineToken()), salt };
        string response = InvokeService(ResourceStrings.GetString(9646), names, values);
        if (!LicenseUtil.IsNullOrEmpty(response))
        {
          response = Decrypt(response);
          if (!LicenseUtil.IsNullOrEmpty(response))
            return bool.Parse(response);
        }
      }
      catch { }
      return false;
    }

    public bool CanExtend()
    {
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(8804), ResourceStrings.GetString(8827), ResourceStrings.GetString(8862) };
        string[] values = new string[] { Encrypt(LicenseKey), Convert.ToBase64String(GetMachineToken()), salt };
        string response = InvokeService(ResourceStrings.GetString(9673), names, values);
        if (!LicenseUtil.IsNullOrEmpty(response))
        {
          response = Decrypt(response);
          if (!LicenseUtil.IsNullOrEmpty(response))
            return bool.Parse(response);
        }
      }
      catch { }
      return false;
    }

    // the service time must not differ from the local time by more than four hours
    private bool CheckRenewal()
    {
      // The service returns its clock as a file time. A service time of 14:00 against a local
      // 11:00 gives 3 hours and passes, while 16:00 gives 5 and fails; exceptions are stored under
      // RenewFailed.
      try
      {
        string[] names = new string[] { ResourceStrings.GetString(8862) };
        string[] values = new string[] { salt };
        string response = InvokeService(ResourceStrings.GetString(9702), names, values);
        if (!LicenseUtil.IsNullOrEmpty(response))
        {
          response = Decrypt(response);
          if (!LicenseUtil.IsNullOrEmpty(response))
          {
            long fileTime = long.Parse(response);
            DateTime serviceTime = DateTime.FromFileTime(fileTime);
            TimeSpan difference = serviceTime - DateTime.Now;
            if (Math.Abs(difference.TotalHours) <= 4d)
              return true;
          }
        }
      }
      catch (Exception ex)
      {
        errors[ValidationResult.RenewFailed] = ex;
      }
      return false;
    }

    /// <summary>
    /// Never null after assignment; the value is sent with every service request as the final
    /// parameter.
    /// </summary>
    public string Salt
    {
      get { return salt; }
      set
      {
        salt = value;
        if (salt == null)
          salt = string.Empty;
      }
    }
    #endregion

    #region Persistent State

    /// <summary>
    /// Settings and usage state each live in their own isolated-storage file, named by hashing
    /// LicenseKey, with a fixed suffix for settings, and trimming braces. Loaders return null when
    /// the file is missing or unreadable; savers overwrite the file and swallow errors.
    /// </summary>
    protected internal virtual byte[] LoadSettingsState()
    {
      string fileName = LicenseUtil.GetHashName(LicenseKey + ResourceStrings.GetString(9729));
      fileName = fileName.Trim('{', '}');
      try
      {
        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
        {
          using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Open, store))
          {
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            return data;
          }
        }
      }
      catch { }
      return null;
    }

    protected internal virtual void SaveSettingsState(byte[] data)
    {
      string fileName = LicenseUtil.GetHashName(LicenseKey + ResourceStrings.GetString(9729));
      fileName = fileName.Trim('{', '}');
      try
      {
        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
        {
          using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Create, store))
          {
            stream.Write(data, 0, data.Length);
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Usage file name is the plain hash of LicenseKey, so new licence text starts with separate
    /// usage data.
    /// </summary>
    protected internal virtual byte[] LoadUsageState()
    {
      string fileName = LicenseUtil.GetHashName(LicenseKey);
      fileName = fileName.Trim('{', '}');
      try
      {
        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
        {
          using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Open, store))
          {
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            return data;
          }
        }
      }
      catch { }
      return null;
    }

    protected internal virtual void SaveUsageState(byte[] data)
    {
      string fileName = LicenseUtil.GetHashName(LicenseKey);
      fileName = fileName.Trim('{', '}');
      try
      {
        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
        {
          using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Create, store))
          {
            stream.Write(data, 0, data.Length);
          }
        }
      }
      catch { }
    }
    #endregion

    #region Additional Properties

    public string Publisher
    {
      get
      {
        CheckValid();
        return publisherName;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        publisherName = value;
        if (publisherName != null && publisherName.Length > 0)
          Features |= LicenseFlags.HasPublisher;
        else
          Features &= ~LicenseFlags.HasPublisher;
      }
    }

    public bool HasPublisher
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasPublisher) != 0);
      }
    }

    public bool RequiresRefresh
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.RequiresRefresh) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value)
          Features |= LicenseFlags.RequiresRefresh;
        else
          Features &= ~LicenseFlags.RequiresRefresh;
      }
    }

    public bool NeedsRenewCheck
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.NeedsRenewCheck) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value)
          Features |= LicenseFlags.NeedsRenewCheck;
        else
          Features &= ~LicenseFlags.NeedsRenewCheck;
      }
    }

    [ComVisible(false)]
    public bool IsBlockedByPolicy
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.IsBlockedByPolicy) != 0);
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (!value)
          Features &= ~LicenseFlags.IsBlockedByPolicy;
        else
          Features |= LicenseFlags.IsBlockedByPolicy;
      }
    }

    /// <summary>
    /// A null key throws; the value is written into the in-memory table and the settings are saved
    /// immediately.
    /// </summary>
    public void SetValue(string key, string value)
    {
      if (key == null)
        throw new ArgumentNullException(ResourceStrings.GetString(9742));
      Settings.values[key] = value;
      Settings.SaveNow();
    }

    /// <summary>
    /// A null key throws; otherwise the value is set to null and false is returned when the key is
    /// absent.
    /// </summary>
    public bool TryGetValue(string key, out string value)
    {
      if (key == null)
        throw new ArgumentNullException(ResourceStrings.GetString(9742));
      value = null;
      if (Settings.values.ContainsKey(key))
      {
        value = Settings.values[key];
        return true;
      }
      return false;
    }

    /// <summary>
    /// Only the in-memory table changes here; SetValue and ClearValues are the members that call
    /// SaveNow.
    /// </summary>
    public void RemoveValue(string key)
    {
      if (key == null)
        throw new ArgumentNullException(ResourceStrings.GetString(9742));
      Settings.values.Remove(key);
    }

    public void ClearValues()
    {
      Settings.values.Clear();
      Settings.SaveNow();
    }

    public event UpdateHandler Updated;

    internal void OnUpdated(UpdateEventArgs e)
    {
      if (Updated != null)
        Updated(this, e);
    }

    /// <summary>
    /// Values above 35790 throw ArgumentOutOfRangeException; zero clears HasRenewMinutes, and any
    /// other value is serialized as 4 bytes.
    /// </summary>
    public int RenewMinutes
    {
      get
      {
        CheckValid();
        return renewMinutes;
      }
      set
      {
        if (!isEditable)
          throw new InvalidOperationException(ResourceStrings.GetString(8284));
        if (value > 35790)
          throw new ArgumentOutOfRangeException(ResourceStrings.GetString(1401), ResourceStrings.GetString(9749));
        renewMinutes = value;
        if (renewMinutes == 0)
          Features &= ~LicenseFlags.HasRenewMinutes;
        else
          Features |= LicenseFlags.HasRenewMinutes;
      }
    }

    public bool HasRenewMinutes
    {
      get
      {
        CheckValid();
        return ((Features & LicenseFlags.HasRenewMinutes) != 0);
      }
    }

    /// <summary>
    /// Signals the worker and then blocks in Join until it has exited, so callers such as Dispose
    /// wait for the thread to finish before the references are cleared.
    /// </summary>
    private void StopRenewWorker()
    {
      if (stopEvent != null)
      {
        stopEvent.Set();
        worker.Join();
        stopEvent = null;
        worker = null;
      }
    }
    #endregion
  }
}
