// Stand-in for the maker's engine profiles, options and scoreboards (namespaces
// Engine.Games.Racing, Engine.Games, Engine.Games.API), written from the game's calls. Profiles
// and scoreboards are files in the storage folder (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Engine.Audio;
using Engine.Games.API;
using Engine.Gui;
using Engine.Input;
using Engine.Input.API;
using Engine.Storage;

namespace Engine.Games.Racing {
  // A player's profile: the engine's settings (options, vehicle setup, target lap times per track),
  // then the game's own data (SaveData/LoadData).
  public abstract class CCommonProfileData {
    private string mUserName;
    internal int SoundVolume = 10, MusicVolume = 10, VoiceVolume = 10, SpeedDisplay;
    internal int Autobrakes, Steering, Vibration;
    internal Dictionary<string, long> TargetTimes = new Dictionary<string, long>();

    public int VehicleModelIndex { get; set; }
    public int VehicleTextureIndex { get; set; }

    protected CCommonProfileData(string userName) {
      mUserName = userName;
    }

    // Controller one's profile; none for a guest.
    internal static CCommonProfileData PlayerOne {
      get { return ControllerManager.GetProfileData<CCommonProfileData>(EControllerId.ePlayer1); }
    }

    private string FilePath { get { return StorageManager.GetFilePath(mUserName + ".profile"); } }

    public void Save() {
      using(BinaryWriter writer = new BinaryWriter(File.Create(FilePath))) {
        writer.Write(SoundVolume);
        writer.Write(MusicVolume);
        writer.Write(VoiceVolume);
        writer.Write(SpeedDisplay);
        writer.Write(VehicleModelIndex);
        writer.Write(VehicleTextureIndex);
        writer.Write(Autobrakes);
        writer.Write(Steering);
        writer.Write(Vibration);
        writer.Write(TargetTimes.Count);
        foreach(KeyValuePair<string, long> target in TargetTimes) {
          writer.Write(target.Key);
          writer.Write(target.Value);
        }
        SaveData(writer);
      }
    }

    internal void Load() {
      if(File.Exists(FilePath)) {
        using(BinaryReader reader = new BinaryReader(File.OpenRead(FilePath))) {
          SoundVolume = reader.ReadInt32();
          MusicVolume = reader.ReadInt32();
          VoiceVolume = reader.ReadInt32();
          SpeedDisplay = reader.ReadInt32();
          VehicleModelIndex = reader.ReadInt32();
          VehicleTextureIndex = reader.ReadInt32();
          Autobrakes = reader.ReadInt32();
          Steering = reader.ReadInt32();
          Vibration = reader.ReadInt32();
          for(int count = reader.ReadInt32(); count > 0; --count) {
            TargetTimes[reader.ReadString()] = reader.ReadInt64();
          }
          LoadData(reader);
        }
      }
      SoundPlayer.SetVolumes(SoundVolume, MusicVolume, VoiceVolume);
    }

    protected abstract void SaveData(BinaryWriter writer);
    protected abstract void LoadData(BinaryReader reader);
  }

  // The options: volumes and speed unit, kept in the profile of controller one.
  public class COptionsMenu : CMenu {
    public COptionsMenu(CLayerParams param) : base(param) {
    }

    protected override void OnOpen(object param) {
      CCommonProfileData profile = CCommonProfileData.PlayerOne;
      SetSpinnerValue("SoundVolume", SoundPlayer.SoundVolume);
      SetSpinnerValue("MusicVolume", SoundPlayer.MusicVolume);
      SetSpinnerValue("VoiceVolume", SoundPlayer.VoiceVolume);
      SetSpinnerValue("SpeedDisplay", profile != null ? profile.SpeedDisplay : 0);
      base.OnOpen(param);
    }

    protected void OnMusicVolumeChanged(CSpinner spinner, int value) {
      Apply();
    }

    protected void OnSoundVolumeChanged(CSpinner spinner, int value) {
      Apply();
    }

    protected void OnVoiceVolumeChanged(CSpinner spinner, int value) {
      Apply();
    }

    protected void OnSpeedDisplayChanged(CSpinner spinner, int value) {
      Apply();
    }

    private void Apply() {
      SoundPlayer.SetVolumes(GetSpinnerValue("SoundVolume"), GetSpinnerValue("MusicVolume"), GetSpinnerValue("VoiceVolume"));
      CCommonProfileData profile = CCommonProfileData.PlayerOne;
      if(profile != null) {
        profile.SoundVolume = SoundPlayer.SoundVolume;
        profile.MusicVolume = SoundPlayer.MusicVolume;
        profile.VoiceVolume = SoundPlayer.VoiceVolume;
        profile.SpeedDisplay = GetSpinnerValue("SpeedDisplay");
        profile.Save();
      }
    }
  }
}

namespace Engine.Games.API {
  // Numbered boards of score or time entries, local and global, kept in the storage folder.
  public static class ScoreBoardManager {
    internal class CScoreBoard {
      internal int Id;
      internal bool Time;
      internal string Description;
    }

    internal static List<CScoreBoard> Boards = new List<CScoreBoard>();
    internal static bool Sharing;

    internal static void Load(XElement data) {
      Boards = data.Elements("ScoreBoard").Select(board => new CScoreBoard() {
        Id = (int)board.Attribute("Id"), Time = (bool?)board.Attribute("Time") ?? false, Description = (string)board.Attribute("Description")
      }).ToList();
      Sharing = false;
    }

    public static void StartSharing() {
      if(!Sharing) {
        Sharing = true;
        CScreen.Report("scores shared with session peers");
      }
    }

    public static void InsertLocalScore(int board, int playerIndex, string name, int score) {
      Insert("local", board, name, score);
    }

    public static void InsertGlobalScore(int board, int playerIndex, string name, int score) {
      Insert("global", board, name, score);
    }

    private static string FilePath(string kind) {
      return StorageManager.GetFilePath(kind + ".scores");
    }

    private static void Insert(string kind, int board, string name, int score) {
      File.AppendAllLines(FilePath(kind), new[] { board + "|" + score + "|" + name });
    }

    // The board's entries, best first: lowest time or highest score.
    internal static List<KeyValuePair<string, int>> GetEntries(CScoreBoard board, bool global) {
      string path = FilePath(global ? "global" : "local");
      List<KeyValuePair<string, int>> entries = (File.Exists(path) ? File.ReadAllLines(path) : new string[0])
        .Select(line => line.Split(new[] { '|' }, 3)).Where(parts => parts[0] == board.Id.ToString())
        .Select(parts => new KeyValuePair<string, int>(parts[2], int.Parse(parts[1]))).ToList();
      return board.Time ? entries.OrderBy(entry => entry.Value).ToList() : entries.OrderByDescending(entry => entry.Value).ToList();
    }
  }
}

namespace Engine.Games {
  // Shows one scoreboard at a time, local or global, as rows in the formats that the game gives.
  public class CScoreBoardLayer : CMenu {
    private const int VisibleRows = 8;
    private int mBoardIndex;
    private int mFirstRow;
    private bool mShowingGlobal;
    private List<string> mRows;

    public TTime ScrollingDelay { get; set; }
    public string ScoreDisplayFormat { get; set; }
    public string TimeDisplayFormat { get; set; }
    public string ScoreBoardDescriptionLabel { get; set; }

    public CScoreBoardLayer(CLayerParams param) : base(param) {
    }

    protected override void OnOpen(object param) {
      mBoardIndex = 0;
      mShowingGlobal = false;
      ShowBoard();
      base.OnOpen(param);
    }

    protected void ShowNextScoreBoard() {
      mBoardIndex = (mBoardIndex + 1) % ScoreBoardManager.Boards.Count;
      ShowBoard();
    }

    protected void ShowPreviousScoreBoard() {
      mBoardIndex = (mBoardIndex + ScoreBoardManager.Boards.Count - 1) % ScoreBoardManager.Boards.Count;
      ShowBoard();
    }

    protected void ToggleLocalGlobal() {
      mShowingGlobal = !mShowingGlobal;
      ShowBoard();
    }

    // Reads the board's entries once, as rows in the game's formats.
    private void ShowBoard() {
      ScoreBoardManager.CScoreBoard board = ScoreBoardManager.Boards[mBoardIndex];
      mRows = ScoreBoardManager.GetEntries(board, mShowingGlobal).Select((entry, index) => string.Format(board.Time ? TimeDisplayFormat : ScoreDisplayFormat,
        index + 1, entry.Key, board.Time ? new TTime(entry.Value).ToString() : entry.Value.ToString())).ToList();
      mFirstRow = 0;
      ChangeLabelText(ScoreBoardDescriptionLabel, new StringBuilder(ScoreBoardManager.Boards[mBoardIndex].Description));
      UpdateTitle(mShowingGlobal);
      ShowArrows();
    }

    private void ShowArrows() {
      ShowUpArrow(mFirstRow > 0);
      ShowDownArrow(mFirstRow + VisibleRows < mRows.Count);
    }

    internal override void OnUpDown(int step) {
      if(mFirstRow + step >= 0 && mFirstRow + step + VisibleRows <= mRows.Count) {
        mFirstRow += step;
        ShowArrows();
      }
    }

    protected virtual void ShowUpArrow(bool show) {
    }

    protected virtual void ShowDownArrow(bool show) {
    }

    protected virtual void UpdateTitle(bool showingGlobal) {
    }

    internal override void Print(TextWriter writer) {
      base.Print(writer);
      foreach(string row in mRows.Skip(mFirstRow).Take(VisibleRows)) {
        writer.WriteLine("    " + row);
      }
      if(mRows.Count == 0) {
        writer.WriteLine("    (no entries)");
      }
    }
  }
}
