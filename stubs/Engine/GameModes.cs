// Stand-in for the maker's engine game modes and race layers (namespaces Engine.Games.Racing,
// Engine.Physics), written from the game's calls (see README).
using System;
using System.Collections.Generic;
using Engine.Graphics.API;
using Engine.Gui;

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

  // A game mode: its list of races (one per track), the selected race and the race itself.
  public abstract class CGameMode : CLayer, IGameMode {
    private List<CRaceParams> mRaces = new List<CRaceParams>();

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

    protected override void OnOpen(object param) {
      mRaces.Clear();
      foreach(CTrackParams track in CDatabase.Singleton.Tracks) {
        mRaces.Add(new CRaceParams() { TrackName = track.TrackName, LapCount = 1 });
      }
      CurrentRaceIndex = 0;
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

    public void StartRace() {
    }

    public void PauseRace(bool pause) {
    }

    public void RestartRace() {
    }

    public virtual void QuitRace(bool closingAllLayers) {
    }

    public int GetFirstLocalDriverPosition() {
      return 0;
    }

    public void RemoveDriver(string name) {
    }
  }

  public class CRaceResults {
    public struct TEntry {
      public string mDriverName;
      public TTime mRaceTime;
    }

    private List<TEntry> mEntries = new List<TEntry>();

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
  }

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

    protected void OnColorSelection(CSpinner spinner, int value) {
    }

    protected void OnAutobrakesSelection(CSpinner spinner, int value) {
    }

    protected void OnSteeringSelection(CSpinner spinner, int value) {
    }

    protected void OnVibrationSelection(CSpinner spinner, int value) {
    }
  }

  public class CTwoPlayerVehicleSetupMenu : CMenu {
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
    public float VehicleRotationRate { get; set; }
    public string ChassisMeshName { get; set; }
    public string FrontLeftWheelMeshName { get; set; }
    public string FrontRightWheelMeshName { get; set; }
    public string RearLeftWheelMeshName { get; set; }
    public string RearRightWheelMeshName { get; set; }

    protected void OnColorSelectionPlayer1(CSpinner spinner, int value) {
    }

    protected void OnAutobrakesSelectionPlayer1(CSpinner spinner, int value) {
    }

    protected void OnSteeringSelectionPlayer1(CSpinner spinner, int value) {
    }

    protected void OnVibrationSelectionPlayer1(CSpinner spinner, int value) {
    }

    protected void OnColorSelectionPlayer2(CSpinner spinner, int value) {
    }

    protected void OnAutobrakesSelectionPlayer2(CSpinner spinner, int value) {
    }

    protected void OnSteeringSelectionPlayer2(CSpinner spinner, int value) {
    }

    protected void OnVibrationSelectionPlayer2(CSpinner spinner, int value) {
    }
  }

  public class CRemoteDriverProperties {
    public string AvatarDescription { get; set; }
    public int VehicleModelIndex { get; set; }
    public int VehicleTextureIndex { get; set; }
  }
}
