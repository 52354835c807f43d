/*
 * Race setup screen that edits the race parameters of the game mode passed in when it opens. The
 * track, direction, lap and difficulty spinners write into CurrentRaceParams. The track choice
 * also updates the minimap and locks Start for tracks unavailable in the trial or not yet
 * unlocked. Start hands off to the game mode and closes the screen. A flag records whether the
 * vehicle setup submenu is open, so a close by the user is noticed.
 */
using Engine.Games;
using Engine.Games.Racing;
using Engine.Gui;
using Engine.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace OffRoad {
  public class CRaceSetupMenu : CMenu {
    IGameMode mGameMode;
    string mVehicleSetupMenuName;
    bool mVehicleSetupMenuIsOpen;

    public CRaceSetupMenu(CLayerParams param) : base(param) {
      mGameMode = null;
    }

    protected override void OnOpen(object param) {
      RegisterButtonCallback("StartRace", OnStartRace);
      RegisterButtonCallback("VehicleSetup", OnOpenVehicleSetupMenu);
      RegisterSpinnerCallback("Track", OnTrackSelection);
      RegisterSpinnerCallback("ReverseTrack", OnReverseTrack);
      RegisterSpinnerCallback("Laps", OnLapSelection);
      mVehicleSetupMenuIsOpen = false;

      // A param that is not an IGameMode leaves the mode null; every handler then leaves race
      // parameters untouched, and the submenu name stays unset.
      mGameMode = param as IGameMode;

      if(mGameMode != null) {
        HideWindow("SingleRaceTitle", !mGameMode.IsSingleRace);
        HideWindow("TimeTrialTitle", !mGameMode.IsTimeTrial);
        HideWindow("SplitScreenTitle", !mGameMode.IsSplitScreen);
        HideWindow("OnlineRaceTitle", !mGameMode.IsOnlineRace);

        if(mGameMode.IsTimeTrial) {
          // Disallow track reversal in time trial mode since new target times are not stored for reversed tracks
          EnableButton("ReverseTrack", false);
          SetSpinnerValue("ReverseTrack", 0);
        }
        else if(!mGameMode.IsOnlineRace) {
          EnableButton("ReverseTrack", true);
        }

        HideWindow("Difficulty", !mGameMode.IsSingleRace);

        if(mGameMode.IsSingleRace) {
          // The difficulty callback is registered only for single races but unregistered on every
          // close.
          RegisterSpinnerCallback("Difficulty", OnDifficultySelection);
        }

        mVehicleSetupMenuName = mGameMode.IsSplitScreen ? "TwoPlayerVehicleSetupScreen" : "VehicleSetupScreen";
      }

      HideWindow("FullVersion", true);
      EnableButton("StartRace", true);
      base.OnOpen(null);
    }

    protected override void OnClose(bool closingAllLayers) {
      RegisterButtonCallback("StartRace", null);
      RegisterButtonCallback("VehicleSetup", null);
      RegisterSpinnerCallback("Track", null);
      RegisterSpinnerCallback("ReverseTrack", null);
      RegisterSpinnerCallback("Laps", null);
      RegisterSpinnerCallback("Difficulty", null);
      mGameMode = null;
      base.OnClose(closingAllLayers);
    }

    protected override void OnCancel(TAction action, EControllerId controllerId) {
      base.OnCancel(action, controllerId);

      if(mGameMode != null) {
        mGameMode.OnCancelRaceSetup();
      }

      CloseThisLayer();
    }

    public override void Update(Engine.TTime elapsed) {
      base.Update(elapsed);

      // Polled each frame: if the submenu is flagged open but the layer manager no longer has it,
      // the hook runs once and the flag drops.
      if(mVehicleSetupMenuIsOpen && !Engine.Gui.API.LayerManager.LayerIsOpen(mVehicleSetupMenuName)) {
        // Vehicle setup menu was closed directly by the user by pressing the back button
        mVehicleSetupMenuIsOpen = false;
        OnCloseVehicleSetupMenu();
      }
    }

    protected virtual void OnStartRace() {
      // Closing the submenu here also clears the flag, so Update will not run
      // OnCloseVehicleSetupMenu for it.
      if(mVehicleSetupMenuIsOpen) {
        Engine.Gui.API.LayerManager.CloseLayer(mVehicleSetupMenuName);
        mVehicleSetupMenuIsOpen = false;
      }

      if(mGameMode != null) {
        mGameMode.StartRace();
      }

      RegisterButtonCallback("StartRace", null);
      CloseThisLayer();
    }

    protected virtual void OnOpenVehicleSetupMenu() {
      Engine.Gui.API.LayerManager.OpenLayer(mVehicleSetupMenuName, null);
      mVehicleSetupMenuIsOpen = true;
    }

    protected virtual void OnCloseVehicleSetupMenu() {
    }

    protected virtual void OnTrackSelection(CSpinner spinner, int spinnerValue) {
      if(mGameMode != null) {
        bool reverseTrack = mGameMode.CurrentRaceParams.ReverseTrack;
        int lapCount = mGameMode.CurrentRaceParams.LapCount;
        int difficulty = mGameMode.CurrentRaceParams.Difficulty;
        // Direction, laps and difficulty are read before SelectRace and written back after it, so
        // the player's choices carry over to the new track whatever SelectRace puts in
        // CurrentRaceParams.
        mGameMode.SelectRace(spinnerValue);
        mGameMode.CurrentRaceParams.ReverseTrack = reverseTrack;
        mGameMode.CurrentRaceParams.LapCount = lapCount;
        mGameMode.CurrentRaceParams.Difficulty = difficulty;

        CTrackParams trackParams = CDatabase.Singleton.GetTrackParams(mGameMode.CurrentRaceParams.TrackName);

        if(trackParams != null) {
          // Display the right minimap image based on the selected track
          CWindow mapWindow = GetWindow("Minimap");
          if(mapWindow != null) {
            mapWindow.TextureName = trackParams.MiniMap;
          }

          // All lock panels are reset and Start enabled before the checks, so a previously locked
          // track does not leave them showing.
          HideWindow("LockedPanel", true);
          HideWindow("FullVersion", true);
          HideWindow("UnlockInArcadeMode", true);
          EnableButton("StartRace", true);

          if(!trackParams.AvailableInDemo && Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode) {
            HideWindow("LockedPanel", false);
            HideWindow("FullVersion", false);
            EnableButton("StartRace", false);
            // Returning here keeps the arcade unlock message from also showing for a trial-locked
            // track.
            return;
          }

          if(mGameMode.IsSingleRace || mGameMode.IsTimeTrial || mGameMode.IsSplitScreen) {
            // Tracks past the player's unlocked count can't be raced yet
            int trackIndex = CDatabase.Singleton.GetTrackIndex(trackParams.TrackName);
            CProfileData profileData = Engine.Input.API.ControllerManager.GetProfileData<CProfileData>(EControllerId.ePlayer1);

            // Track indexes at or above UnlockedTracks are locked: with the starting value of 6,
            // indexes 0 to 5 are open and 6 onward are locked. Without a profile nothing is
            // locked.
            if(profileData != null && trackIndex >= profileData.UnlockedTracks) {
              HideWindow("LockedPanel", false);
              HideWindow("UnlockInArcadeMode", false);
              EnableButton("StartRace", false);
            }
          }
        }
      }
    }

    protected virtual void OnReverseTrack(CSpinner spinner, int spinnerValue) {
      if(mGameMode != null) {
        mGameMode.CurrentRaceParams.ReverseTrack = spinnerValue != 0;
      }
    }

    protected virtual void OnLapSelection(CSpinner spinner, int spinnerValue) {
      if(mGameMode != null && spinner != null) {
        // Laps come from the spinner's label text, not its index, and are kept at one or more: a
        // label of 3 gives 3 and a label of 0 gives 1.
        int laps = Engine.CStringHelper.StringToInt(spinner.CurrentLabel);
        mGameMode.CurrentRaceParams.LapCount = Engine.CMath.Max(laps, 1);
      }
    }

    void OnDifficultySelection(CSpinner spinner, int spinnerValue) {
      if(mGameMode != null) {
        mGameMode.CurrentRaceParams.Difficulty = spinnerValue;
      }
    }
  }
}
