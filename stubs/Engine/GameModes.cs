// Stand-in for the maker's engine game modes, race layers and vehicle setup menus (namespace
// Engine.Games.Racing), written from the game's calls (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Engine.Graphics.API;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Online.API;

namespace Engine.Games.Racing {
  public interface IGameMode {
    bool IsSingleRace { get; }
    bool IsTimeTrial { get; }
    bool IsSplitScreen { get; }
    bool IsOnlineRace { get; }
    bool IsOnlineHost { get; }
    int RaceCount { get; }
    int UnlockedRaceCount { get; }
    int CurrentRaceIndex { get; }
    CRaceParams CurrentRaceParams { get; }
    void SelectRace(int index);
    void MoveToNextRace();
    void MoveToPreviousRace();
    void StartRace();
    void PauseRace(bool pause);
    void RestartRace();
    void QuitRace(bool closingAllLayers);
    void OnCancelRaceSetup();
  }

  // A race's parameters: track, direction, laps, difficulty and objective.
  public class CRaceParams {
    public string TrackName { get; set; }
    public bool ReverseTrack { get; set; }
    public int LapCount { get; set; }
    public int Difficulty { get; set; }
    public string Objective { get; set; }
  }

  // A game mode: its list of races (one per track, or the arcade races where the data says so),
  // the selected race and the race itself, which ends through QuitRace(false) after the podium.
  public abstract class CGameMode : CLayer, IGameMode {
    private List<CRaceParams> mRaces = new List<CRaceParams>();
    private CRace mRace;
    private bool mPaused, mPodiumShown;

    protected CGameMode(CLayerParams param) : base(param) {
    }

    public bool IsSingleRace { get; protected set; }
    public bool IsTimeTrial { get; protected set; }
    public bool IsSplitScreen { get; protected set; }
    public bool IsOnlineRace { get; protected set; }
    public bool IsOnlineHost { get; protected set; }

    protected abstract IFreeCamera FreeCamera { get; }

    public int RaceCount { get { return mRaces.Count; } }
    public virtual int UnlockedRaceCount { get { return RaceCount; } }
    public int CurrentRaceIndex { get; private set; }
    public CRaceParams CurrentRaceParams { get { return mRaces[CurrentRaceIndex]; } }

    public bool RaceActive { get; private set; }
    public bool RaceFinished { get; private set; }
    public bool FirstLocalDriverDisqualified { get; private set; }

    private static CDatabase Database { get { return CDatabase.Singleton; } }

    // The mode keeps its races and the selected one from one opening to the next, as the race
    // setup menu keeps its spinners.
    protected override void OnOpen(object param) {
      if(mRaces.Count == 0) {
        mRaces = (string)Data.Attribute("Races") == "Arcade"
          ? Database.ArcadeRaces.Select(race => new CRaceParams() { TrackName = (string)race.Attribute("Track"), Objective = (string)race.Attribute("Objective"), LapCount = 1 }).ToList()
          : Database.Tracks.Select(track => new CRaceParams() { TrackName = track.TrackName, LapCount = 1 }).ToList();
      }
      mRace = null;
      RaceActive = false;
    }

    public void SelectRace(int index) {
      CurrentRaceIndex = Math.Max(0, Math.Min(index, RaceCount - 1));
    }

    public void MoveToNextRace() {
      SelectRace(CurrentRaceIndex + 1);
    }

    public void MoveToPreviousRace() {
      SelectRace(CurrentRaceIndex - 1);
    }

    public void OnCancelRaceSetup() {
      CloseThisLayer();
    }

    // Opens the countdown and the HUD and places the drivers; the clock starts at the green light.
    public void StartRace() {
      CloseRaceLayers();
      CRaceParams race = CurrentRaceParams;
      mRace = new CRace(race, IsTimeTrial, LayerManager.GetLayer(Database.LayerName("DriverDisplay")) as CDriverDisplayLayer, IsOnlineRace ? SessionManager.Session : null);
      CScreen.Report("race on " + race.TrackName + (race.ReverseTrack ? " (reversed)" : "") + ", laps: " + race.LapCount + ", difficulty: "
        + (ECareerDifficultyLevel)race.Difficulty + ", drivers: " + string.Join(", ", mRace.Drivers.Select(driver => driver.Name)));
      RaceActive = true;
      RaceFinished = false;
      mPaused = false;
      mPodiumShown = false;
      LayerManager.OpenLayer(Database.LayerName("Countdown"), null);
      LayerManager.OpenLayer(mRace.Display, mRace);
      if(IsOnlineRace) {
        LayerManager.OpenLayer(Database.LayerName("Notification"), null);
      }
    }

    public void PauseRace(bool pause) {
      mPaused = pause;
      ICountdownLayer countdown = LayerManager.GetLayer(Database.LayerName("Countdown")) as ICountdownLayer;
      if(countdown != null) {
        countdown.Paused = pause;
      }
    }

    public void RestartRace() {
      StartRace();
    }

    public virtual void QuitRace(bool closingAllLayers) {
      CloseRaceLayers();
      mRace = null;
      RaceActive = false;
      RaceFinished = false;
      FirstLocalDriverDisqualified = false;
    }

    private static void CloseRaceLayers() {
      foreach(string kind in new[] { "Countdown", "DriverDisplay", "Classification", "Results", "Podium" }) {
        LayerManager.CloseLayer(Database.LayerName(kind));
      }
    }

    // The race's frame; when all have finished, the standings and results, then the podium, then the end.
    public override void Update(TTime elapsed) {
      if(mRace == null || mPaused) {
        return;
      }
      if(!RaceFinished) {
        string countdown = Database.LayerName("Countdown");
        mRace.Update(elapsed, !LayerManager.LayerIsOpen(countdown) || ((ICountdownLayer)LayerManager.GetLayer(countdown)).GreenLight);
        FirstLocalDriverDisqualified = IsOnlineRace && mRace.TooLate(mRace.FirstLocalDriver);
        if(mRace.AllFinished) {
          RaceFinished = true;
          LayerManager.OpenLayer(Database.LayerName("Classification"), mRace);
          LayerManager.OpenLayer(Database.LayerName("Results"), mRace.Results);
        }
      }
      else if(!LayerManager.LayerIsOpen(Database.LayerName("Results")) && !LayerManager.LayerIsOpen(Database.LayerName("Podium"))) {
        if(mPodiumShown) {
          QuitRace(false);
          return;
        }
        mPodiumShown = true;
        LayerManager.OpenLayer(Database.LayerName("Podium"), mRace.WinnerMatrix);
      }
    }

    // In a race: start opens the pause menu; drive, reverse, steer left|right and rewind are held for their milliseconds.
    internal override bool HandleInput(string[] command, EControllerId controllerId) {
      CDriver driver = mRace == null || mPaused || RaceFinished ? null : mRace.Drivers.Find(local => local.Controller != null && local.Controller.Id == controllerId);
      if(driver == null) {
        return false;
      }
      if(command[0] == "start") {
        LayerManager.OpenLayer(Database.LayerName("Pause"), this);
      }
      else if(new[] { "drive", "reverse", "steer", "rewind" }.Contains(command[0])) {
        driver.Control = command;
        driver.ControlTime = Math.Max(50, CStringHelper.StringToInt(command[command.Length - 1]));
      }
      else {
        return false;
      }
      return true;
    }

    public int GetFirstLocalDriverPosition() {
      CDriver driver = mRace != null ? mRace.FirstLocalDriver : null;
      return driver != null ? mRace.GetPlace(driver) : 0;
    }

    public void RemoveDriver(string name) {
      if(mRace != null) {
        mRace.Drivers.RemoveAll(driver => driver.Name == name);
      }
    }
  }

  public class CRaceResults {
    public struct TEntry {
      public string mDriverName;
      public TTime mRaceTime;
    }

    private List<TEntry> mEntries;

    internal CRaceResults(IEnumerable<TEntry> entries) {
      mEntries = entries.ToList();
    }

    public int NumEntries { get { return mEntries.Count; } }

    public TEntry GetEntry(int index) {
      return mEntries[index];
    }
  }

  public interface ICountdownLayer {
    bool Paused { get; set; }
    bool GreenLight { get; }
  }

  public interface IVoicePlayer {
    void PlayFinalLapVoice();
    void PlayFinalPlaceVoice(int place);
    void PlayRespawnVoice();
  }

  // The HUD of the first local driver, on the windows that the game names.
  public class CDriverDisplayLayer : CLayer {
    public CDriverDisplayLayer(CLayerParams param) : base(param) {
    }

    public string PositionDigitsLabel { get; set; }
    public string LapDigitsLabel { get; set; }
    public string TimeDigitsLabel { get; set; }
    public string BestTimeDigitsLabel { get; set; }
    public string TargetTimeDigitsLabel { get; set; }
    public string TargetTimeLabel { get; set; }
    public string TargetTimeWindow { get; set; }
    public string SpeedDigitsLabel { get; set; }
    public string SpeedMPHLabel { get; set; }
    public string SpeedKMHLabel { get; set; }
    public string NewTargetMessageWindow { get; set; }
    public string MinimapWindow { get; set; }
    public string LocalDriverIcon { get; set; }
    public string NonLocalDriverIcon { get; set; }

    public int Place { get; internal set; }

    private CRace mRace;

    // A new race: its messages hidden, the target time in time trial, the speed unit that the options chose.
    protected override void OnOpen(object param) {
      mRace = param as CRace;
      Place = 0;
      ShowOutOfBoundsMessage(false);
      ShowRewindingMessage(false);
      ShowRewindLimitMessage(false);
      ShowCheckeredFlag(false);
      ShowWrongWaySign(false);
      HideWindow(NewTargetMessageWindow, true);
      bool target = mRace != null && mRace.TimeTrial;
      HideWindow(TargetTimeWindow, !target);
      HideWindow(TargetTimeLabel, !target);
      HideWindow(TargetTimeDigitsLabel, !target);
      HideWindow(SpeedMPHLabel, KilometresPerHour);
      HideWindow(SpeedKMHLabel, !KilometresPerHour);
      CWindow minimap = GetWindow(MinimapWindow);
      if(minimap != null && mRace != null) {
        minimap.TextureName = mRace.Track.MiniMap;
      }
      ShowDigits();
    }

    private static bool KilometresPerHour {
      get {
        CCommonProfileData profile = CCommonProfileData.PlayerOne;
        return profile != null && profile.SpeedDisplay == 1;
      }
    }

    public override void Update(TTime elapsed) {
      ShowDigits();
    }

    // Place, lap, time, best lap, target and speed of the first local driver.
    private void ShowDigits() {
      CDriver driver = mRace != null ? mRace.FirstLocalDriver : null;
      if(driver != null) {
        ChangeLabelText(PositionDigitsLabel, new StringBuilder(mRace.GetPlace(driver) + "/" + mRace.Drivers.Count));
        ChangeLabelText(LapDigitsLabel, new StringBuilder(Math.Min(driver.Lap, mRace.Params.LapCount) + "/" + mRace.Params.LapCount));
        ChangeLabelText(TimeDigitsLabel, new StringBuilder((driver.Finished ? driver.RaceTime : mRace.Clock).ToString()));
        ChangeLabelText(BestTimeDigitsLabel, new StringBuilder(driver.BestLap.Milliseconds > 0 ? driver.BestLap.ToString() : "-:--.--"));
        ChangeLabelText(TargetTimeDigitsLabel, new StringBuilder(mRace.Target.ToString()));
        ChangeLabelText(SpeedDigitsLabel, new StringBuilder(((int)Math.Round(Math.Abs(driver.Vehicle.Speed) * (KilometresPerHour ? 3.6f : 2.237f))).ToString()));
      }
    }

    internal void ShowNewTarget() {
      HideWindow(NewTargetMessageWindow, false);
    }

    public virtual void ShowOutOfBoundsMessage(bool show) {
    }

    public virtual void ShowRewindingMessage(bool show) {
    }

    public virtual void ShowRewindLimitMessage(bool show) {
    }

    public virtual void ShowCheckeredFlag(bool show) {
    }

    public virtual void ShowWrongWaySign(bool show) {
    }
  }

  public class CClassificationDisplayLayer : CLayer {
    public CClassificationDisplayLayer(CLayerParams param) : base(param) {
    }

    public string RankingLabelPrefix { get; set; }
    public string PositionLabelPrefix { get; set; }
    public string NameLabelPrefix { get; set; }

    // The standings at the end of the race: each row's rank, race time and name.
    protected override void OnOpen(object param) {
      CRace race = param as CRace;
      List<CDriver> standings = race != null ? race.Standings : new List<CDriver>();
      for(int row = 1; row <= 4; ++row) {
        foreach(string prefix in new[] { RankingLabelPrefix, PositionLabelPrefix, NameLabelPrefix }) {
          HideWindow(prefix + row, row > standings.Count);
        }
        if(row <= standings.Count) {
          ChangeLabelText(RankingLabelPrefix + row, new StringBuilder(row.ToString()));
          ChangeLabelText(PositionLabelPrefix + row, new StringBuilder(standings[row - 1].RaceTime.ToString()));
          ChangeLabelText(NameLabelPrefix + row, new StringBuilder(standings[row - 1].Name));
        }
      }
    }
  }

  // The vehicle setup of controller one: colour, autobrakes, steering and vibration, kept in its profile.
  public class CVehicleSetupMenu : CMenu {
    public CVehicleSetupMenu(CLayerParams param) : base(param) {
    }

    public string CameraName { get; set; }
    public TVector3 CameraPosition { get; set; }
    public TAngle3 CameraRotation { get; set; }
    public float VehicleRotationRate { get; set; }
    public string ChassisMeshName { get; set; }
    public string FrontLeftWheelMeshName { get; set; }
    public string FrontRightWheelMeshName { get; set; }
    public string RearLeftWheelMeshName { get; set; }
    public string RearRightWheelMeshName { get; set; }

    protected override void OnOpen(object param) {
      ShowSetup(EControllerId.ePlayer1, "");
      base.OnOpen(param);
    }

    protected void OnColorSelection(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer1, "");
    }

    protected void OnAutobrakesSelection(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer1, "");
    }

    protected void OnSteeringSelection(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer1, "");
    }

    protected void OnVibrationSelection(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer1, "");
    }

    // Shows the setup kept in a controller's profile on the spinners whose names end in the suffix.
    internal void ShowSetup(EControllerId id, string suffix) {
      CCommonProfileData profile = ControllerManager.GetProfileData<CCommonProfileData>(id);
      if(profile != null) {
        SetSpinnerValue("Color" + suffix, profile.VehicleTextureIndex);
        SetSpinnerValue("Autobrakes" + suffix, profile.Autobrakes);
        SetSpinnerValue("Steering" + suffix, profile.Steering);
        SetSpinnerValue("Vibration" + suffix, profile.Vibration);
      }
    }

    // Keeps the spinners' setup in the controller's profile; a guest's stays on the screen only.
    internal void KeepSetup(EControllerId id, string suffix) {
      CCommonProfileData profile = ControllerManager.GetProfileData<CCommonProfileData>(id);
      if(profile != null) {
        profile.VehicleTextureIndex = GetSpinnerValue("Color" + suffix);
        profile.Autobrakes = GetSpinnerValue("Autobrakes" + suffix);
        profile.Steering = GetSpinnerValue("Steering" + suffix);
        profile.Vibration = GetSpinnerValue("Vibration" + suffix);
        profile.Save();
      }
    }
  }

  // Both players' vehicle setups: player two's on the spinners whose names end in 2.
  public class CTwoPlayerVehicleSetupMenu : CVehicleSetupMenu {
    public CTwoPlayerVehicleSetupMenu(CLayerParams param) : base(param) {
    }

    public string Camera1Name { get; set; }
    public string Camera2Name { get; set; }
    public TVector3 Camera1Position { get; set; }
    public TVector3 Camera2Position { get; set; }
    public TAngle3 Camera1Rotation { get; set; }
    public TAngle3 Camera2Rotation { get; set; }
    public TVector3 Vehicle1Position { get; set; }
    public TVector3 Vehicle2Position { get; set; }
    public TAngle3 Vehicle1Rotation { get; set; }
    public TAngle3 Vehicle2Rotation { get; set; }

    protected override void OnOpen(object param) {
      ShowSetup(EControllerId.ePlayer2, "2");
      base.OnOpen(param);
    }

    protected void OnColorSelectionPlayer1(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer1, "");
    }

    protected void OnAutobrakesSelectionPlayer1(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer1, "");
    }

    protected void OnSteeringSelectionPlayer1(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer1, "");
    }

    protected void OnVibrationSelectionPlayer1(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer1, "");
    }

    protected void OnColorSelectionPlayer2(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer2, "2");
    }

    protected void OnAutobrakesSelectionPlayer2(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer2, "2");
    }

    protected void OnSteeringSelectionPlayer2(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer2, "2");
    }

    protected void OnVibrationSelectionPlayer2(CSpinner spinner, int value) {
      KeepSetup(EControllerId.ePlayer2, "2");
    }
  }

  public class CRemoteDriverProperties {
    public string AvatarDescription { get; set; }
    public int VehicleModelIndex { get; set; }
    public int VehicleTextureIndex { get; set; }
  }
}
