/*
 * UsageTracker and KeyValueStore each keep their data in memory, load it from the License store on
 * first access, and write it back through that store after each change. UsageTracker keeps trial
 * usage as two dates and three counters, packed into a fixed 28-byte record. When it sees the
 * system clock set back, it pins all three counters at short.MaxValue. KeyValueStore keeps string
 * pairs in a dictionary and saves them with PairSerializer. It reads them back as UTF-8 text split
 * on a backtick separator, where a tilde escapes the separator.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace Concurrency
{
  #pragma warning disable 1591

  internal class UsageTracker
  {
    private int _launchDay;
    private int _launchInSession;
    private int _count;
    private DateTime _firstLaunch = DateTime.Now;
    /// <summary>
    /// Starts at 1900, so the first RecordLaunch always sees a different date and counts its day.
    /// </summary>
    private DateTime _lastLaunch = CreationDefaultDate;
    private static DateTime CreationDefaultDate = new DateTime(1900, 1, 1);

    private bool _loaded;
    internal License store;


    /// <summary>
    /// These flags mark which counters the last RecordLaunch raised, so RollBackIncrements undoes
    /// only those.
    /// </summary>
    internal bool dayIncremented;
    internal bool launchIncremented;
    /// <summary>
    /// Values are -1 (not yet checked), 0 (no rollback) and 1 (rollback). The result is computed
    /// once per instance and never reset, not even by Reset.
    /// </summary>
    internal int clockRollbackState = -1;


    public UsageTracker(License store)
    {
      this.store = store;
    }


    private void Initialize()
    {
      if (!_loaded)
      {
        LoadState();
        _loaded = true;
      }
    }


    internal DateTime FirstUseDate
    {
      get
      {
        Initialize();
        return _firstLaunch;
      }
    }


    internal DateTime LastUseDate
    {
      get
      {
        Initialize();
        return _lastLaunch;
      }
    }


    internal int ActiveDays
    {
      get
      {
        Initialize();
        return _launchDay;
      }
      set
      {
        Initialize();
        _launchDay = value;
        SaveState();
      }
    }


    internal int LaunchCount
    {
      get
      {
        Initialize();
        return _launchInSession;
      }
      set
      {
        Initialize();
        _launchInSession = value;
        SaveState();
      }
    }


    internal int DaysSinceFirstUse
    {
      get
      {
        Initialize();
        // Only calendar dates are compared, so a first use earlier today gives 1 and a first use
        // yesterday gives 2. A first use dated in the future gives short.MaxValue.
        TimeSpan ts = DateTime.Now.Date - FirstUseDate.Date;
        int days = 0;
        if (ts.Days < 0)
          days = short.MaxValue;
        else
          days = ts.Days + 1;

        return days;
      }
      set
      {
        Initialize();
        // The getter adds one day, so setting 5 moves the first launch back five days and then
        // reads back as 6.
        _firstLaunch = DateTime.Now.AddDays(-value);
        SaveState();
      }
    }

    
    internal int TotalCount
    {
      get
      {
        Initialize();
        return _count;
      }
      set
      {
        Initialize();
        _count = value;
        SaveState();
      }
    }


    /// <summary>
    /// Unlike the setters, this does not load stored state first, and it leaves the increment flags
    /// untouched.
    /// </summary>
    public void Reset()
    {
      _firstLaunch = DateTime.Now;
      _lastLaunch = CreationDefaultDate;
      _count = 0;
      _launchInSession = 0;
      _launchDay = 0;
      SaveState();
    }


    internal virtual bool SaveState()
    {
      byte[] b = CreateSaveBytes();
      if (b != null)
      {
        store.SaveUsageState(b);
      }

      return false;
    }


    internal virtual void LoadState()
    {
      // Set before anything else, so the ClockRolledBack call below finds the tracker already
      // initialized and does not call LoadState again.
      _loaded = true;

      byte[] b = store.LoadUsageState();
      if (b != null)
      {
        LoadFromBytes(b);
      }
      else
      {
        // With nothing stored, the defaults are written at once, which fixes the first-use date at
        // the time this tracker was constructed.
        SaveState();
      }

      // The capped values stay in memory only; they are saved later only if a setter, RecordLaunch
      // or RollBackIncrements runs.
      if (ClockRolledBack)
      {
        _count = short.MaxValue;
        _launchDay = short.MaxValue;
        _launchInSession = short.MaxValue;
        _firstLaunch = CreationDefaultDate;
      }
    }


    internal void RollBackIncrements()
    {
      if (dayIncremented)
      {
        dayIncremented = false;
        _launchDay--;
        // Moving the last launch to the day before the first launch makes a later RecordLaunch on
        // the same day count that day again.
        _lastLaunch = _firstLaunch.AddDays(-1);
      }

      if (launchIncremented)
      {
        launchIncremented = false;
        _launchInSession--;
      }

      SaveState();
    }


    internal void RecordLaunch()
    {
      // While the clock is rolled back, nothing is counted or saved.
      if (!ClockRolledBack)
      {
        DateTime date = DateTime.Now;

        if (_launchInSession < short.MaxValue)
        {
          _launchInSession++;
          launchIncremented = true;
        }

        // Two launches on one day add 2 to LaunchCount but only 1 to ActiveDays.
        if (date.Date != _lastLaunch.Date)
        {
          if (_launchDay < short.MaxValue)
          {
            dayIncremented = true;
            _launchDay++;
          }

          _lastLaunch = date;
        }

        SaveState();
      }
    }


    internal bool ClockRolledBack
    {
      get
      {
        Initialize();
        if (clockRollbackState == -1)
        {
          clockRollbackState = (DetectClockRollback()) ? 1 : 0;
        }

        return clockRollbackState == 1;
      }
    }


    internal bool DetectClockRollback()
    {
      Initialize();

      // Rollback is checked only when the store's Features include TracksUsage.
      if ((store.Features & LicenseFlags.TracksUsage) == 0)
        return false;

      DateTime date = DateTime.Now;

      // A stored first or last launch later than the current time counts as a rollback.
      if (_firstLaunch > date || _lastLaunch > date)
        return true;

      return false;
    }


    private byte[] CreateSaveBytes()
    {
      // Layout is the first-launch file time (8 bytes), the last-launch file time (8), then the
      // day, launch and total counters (4 each), in BitConverter's byte order.
      byte[] arr = new byte[28];
      int index = 0;
      byte[] val = BitConverter.GetBytes(_firstLaunch.ToFileTime());

      val.CopyTo(arr, index);
      index += 8;
      val = BitConverter.GetBytes(_lastLaunch.ToFileTime());
      val.CopyTo(arr, index);
      index += 8;
      val = BitConverter.GetBytes(_launchDay);
      val.CopyTo(arr, index);
      index += 4;
      val = BitConverter.GetBytes(_launchInSession);
      val.CopyTo(arr, index);
      index += 4;
      val = BitConverter.GetBytes(_count);
      val.CopyTo(arr, index);
      index += 4;

      return arr;
    }


    /// <summary>
    /// Reads the layout that CreateSaveBytes writes. Data shorter than 28 bytes makes BitConverter
    /// throw.
    /// </summary>
    private void LoadFromBytes(byte[] data)
    {
      int index = 0;

      long longVal = BitConverter.ToInt64(data, index);

      _firstLaunch = DateTime.FromFileTime(longVal);
      index += 8;
      longVal = BitConverter.ToInt64(data, index);
      _lastLaunch = DateTime.FromFileTime(longVal);
      index += 8;
      _launchDay = BitConverter.ToInt32(data, index);
      index += 4;
      _launchInSession = BitConverter.ToInt32(data, index);
      index += 4;
      _count = BitConverter.ToInt32(data, index);
      index += 4;
    }
  }


  internal class KeyValueStore
  {
    internal License store;
    private bool loaded;

    /// <summary>
    /// The field is read and written directly, with no load guard, so callers must call Initialize
    /// before touching it or saved pairs will be missing.
    /// </summary>
    internal Dictionary<string, string> values = new Dictionary<string, string>();

    public KeyValueStore(License store)
    {
      this.store = store;
    }


    private void EnsureLoaded()
    {
      if (!loaded)
      {
        LoadState();
        loaded = true;
      }
    }


    public void Flush()
    {
      SaveState();
    }


    internal virtual bool SaveState()
    {
      var b = CreateSaveBytes();
      if (b == null)
        b = new byte[0];
      if (b != null)
      {
        store.SaveSettingsState(b);
      }

      return false;
    }


    internal virtual void LoadState()
    {
      loaded = true;

      byte[] data = store.LoadSettingsState();
      // Missing or empty data leaves the dictionary as it was.
      if (data != null && data.Length > 0)
      {
        LoadFromBytes(data);
      }
    }


    internal void SaveSilently()
    {
      SaveState();
    }


    internal void Initialize()
    {
      EnsureLoaded();
    }


    internal void SaveNow()
    {
      SaveState();
    }


    private byte[] CreateSaveBytes()
    {
      PairSerializer w = new PairSerializer();

      // Each key is written immediately before its value, which is the order LoadFromBytes reads
      // them back in.
      foreach (string key in values.Keys)
      {
        w.Write(key);
        w.Write(values[key]);
      }

      return w.GetBytes();
    }


    private void LoadFromBytes(byte[] data)
    {
      values.Clear();

      if (data != null)
      {
        string str = Encoding.UTF8.GetString(data, 0, data.Length);
        // The split must yield key, value, key, value, and so on. When a key occurs twice, the
        // later value wins.
        var items = SplitPairs(str);

        // Init
        for (int i = 0; i < items.Count; i += 2)
        {
          values[items[i]] = items[i + 1];
        }
      }
    }


    /// <summary>
    /// Splitting "a``b" gives "a", null, "b", because an empty field between two separators becomes
    /// null. A trailing separator adds no extra segment.
    /// </summary>
    internal static List<string> SplitPairs(string s)
    {
      List<string> res = new List<string>();
      if (s == null || s.Length == 0) return res;

      const char B_SEP = '`';
      const char B_ESC = '~';
      int iStart = 0, iSegment = iStart;
      while (iStart < s.Length)
      {
        int iDelim = s.IndexOf(B_SEP, iStart);
        if (iDelim == -1)
        {
          string segment = s.Substring(iStart, s.Length - iStart);
          segment = LicenseUtil.Unescape(segment);
          res.Add(segment);
          break;
        }

        // Check for escaped `
        if (iDelim > 0)
        {
          // A separator preceded by a tilde is skipped while iSegment stays put, so the escaped
          // backtick stays inside the current segment.
          if (s[iDelim - 1] == B_ESC)
          {
            iStart = iDelim + 1;
            continue;
          }
        }

        if (iDelim == iSegment)
        {
          res.Add(null);
        }
        else
        {
          string segment = s.Substring(iSegment, iDelim - iSegment);
          segment = LicenseUtil.Unescape(segment);
          // A segment equal to resource string 10722 becomes empty, and one equal to 10725 becomes
          // the 10722 text.
          if (segment == ResourceStrings.GetString(10722))
          {
            segment = String.Empty;
          }
          else if (segment == ResourceStrings.GetString(10725))
          {
            segment = ResourceStrings.GetString(10722);
          }

          res.Add(segment);
        }

        iStart = iDelim + 1;
        iSegment = iStart;
      }

      return res;
    }
  }

  #pragma warning restore 1591
}
