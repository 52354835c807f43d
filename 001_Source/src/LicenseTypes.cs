/*
 * Declares the enumerations and the event types that the license classes use. The flag enums are
 * bit masks, so several properties or outcomes travel together in one value: LicenseFlags as an
 * Int32 and AssemblyMatchFlags as one byte.
 */
using System;

namespace Concurrency
{
  #region Enumerations

  // the properties that a license holds, serialized as one Int32
  [Flags]
  internal enum LicenseFlags
  {
    /// <summary>
    /// The flags use bits 0 through 30 only, so the serialized Int32 never has its sign bit set and
    /// every combination stays non-negative.
    /// </summary>
    IsActive = 1 << 0,
    IsTrial = 1 << 1,
    IsRegistered = 1 << 2,
    IsOffline = 1 << 3,
    IsShared = 1 << 4,
    IsBlocked = 1 << 5,
    IsSigned = 1 << 6,
    IsBlockedByPolicy = 1 << 7,
    TracksUsage = 1 << 8,
    RequiresRefresh = 1 << 9,
    NeedsRenewCheck = 1 << 10,
    StrictAssemblyMatch = 1 << 11,
    HasKind = 1 << 12,
    HasStartDate = 1 << 13,
    HasEndDate = 1 << 14,
    HasToken = 1 << 15,
    HasHitLimit = 1 << 16,
    HasWarnLimit = 1 << 17,
    HasDayLimit = 1 << 18,
    HasFileLimit = 1 << 19,
    HasDaysLimit = 1 << 20,
    HasGraceDays = 1 << 21,
    HasUsageLimit = 1 << 22,
    HasSeats = 1 << 23,
    HasProduct = 1 << 24,
    HasAssemblyIdentity = 1 << 25,
    HasPublisher = 1 << 26,
    HasHash = 1 << 27,
    HasDuration = 1 << 28,
    HasComment = 1 << 29,
    HasRenewMinutes = 1 << 30
  }

  internal enum LicenseStatus
  {
    Unknown,
    Valid,
    Invalid
  }

  /// <summary>
  /// Only None is named; LicenseUtil.KindFromHash casts four hash bytes to this type, so other
  /// kinds arise as plain numbers.
  /// </summary>
  [Flags]
  internal enum LicenseKind : uint
  {
    None = 0
  }

  [Flags]
  internal enum ValidationResult
  {
    /// <summary>
    /// Ok is zero, so a result is OK only when no bit is set, and several failures can be combined
    /// in one value.
    /// </summary>
    Ok = 0,
    NotChecked = 1 << 0,
    Invalid = 1 << 1,
    Error = 1 << 2,
    Expired = 1 << 3,
    Deactivated = 1 << 4,
    TokenMismatch = 1 << 5,
    ClockRolledBack = 1 << 6,
    NotYetValid = 1 << 7,
    DayLimitReached = 1 << 8,
    FileLimitReached = 1 << 9,
    LimitReached = 1 << 10,
    AssemblyMismatch = 1 << 11,
    SharedCheckFailed = 1 << 12,
    WarnLimitReached = 1 << 13,
    RefreshFailed = 1 << 14,
    RenewFailed = 1 << 15,
    StatusChanged = 1 << 16,
    /// <summary>
    /// Warning joins four outcome bits, so result &amp; ~Warning keeps only the other outcomes.
    /// </summary>
    Warning = WarnLimitReached | RefreshFailed | RenewFailed | StatusChanged
  }

  internal enum ActivationResult
  {
    Success,
    InvalidKey,
    Failed
  }

  internal enum EncryptionMode
  {
    None,
    Encrypted,
    Scrambled
  }

  // which parts of the assembly identity a license compares, written as one byte
  [Flags]
  internal enum AssemblyMatchFlags : byte
  {
    None = 0,
    Name = 1 << 0,
    Major = 1 << 1,
    Minor = 1 << 2,
    Build = 1 << 3,
    Revision = 1 << 4,
    PublicKeyToken = 1 << 5,
    /// <summary>
    /// Default is Name | PublicKeyToken, the byte value 33; none of the version parts is in it.
    /// </summary>
    Default = Name | PublicKeyToken
  }

  internal enum LicenseSource
  {
    IsolatedStorage,
    Resource
  }

  #endregion

  #region Events

  internal delegate void UpdateHandler(object sender, UpdateEventArgs e);

  internal class UpdateEventArgs : EventArgs
  {
  }

  #endregion
}
