/*
 * Networked race setup screen built on the single-player setup menu. Only the host can change
 * track, direction, laps and collisions, and each change is broadcast to every player on the setup
 * channel. Every peer drains its incoming messages in Update and applies race setup, vehicle setup
 * and start-race messages. The session is fetched from the session manager on each use, so every
 * method tolerates it being null. Local players are marked ready while the screen is open and not
 * ready once it closes.
 */
using System.Text;
using Engine;
using Engine.Games.Racing;
using Engine.Gui;
using Engine.Input;
using Engine.Online;
using Engine.Physics;
using Microsoft.Xna.Framework.GamerServices;

namespace OffRoad {
  public class COnlineRaceSetupMenu : CRaceSetupMenu {
    private Engine.TTime mRefreshTimer;

    public COnlineRaceSetupMenu(CLayerParams param) : base(param) {
    }

    private ISession Session { get { return Engine.Online.API.SessionManager.Session; } }

    protected override void OnOpen(object param) {
      ISession session = Session;

      // Without a session both flags are false, so the screen opens in the non-host, non-online
      // layout.
      bool isHost = session != null && session.IsHost;
      bool isXboxLive = session != null && session.IsXboxLive;

      // These host-only states are set before base.OnOpen, which leaves the ReverseTrack enabled
      // state alone for online races.
      HideWindow("StartRace", !isHost);
      EnableButton("Track", isHost);
      EnableButton("ReverseTrack", isHost);
      EnableButton("Laps", isHost);
      EnableButton("Collisions", isHost);
      RegisterSpinnerCallback("Collisions", OnCollisionSelection);

      HideWindow("RaceInProgress", true);
      HideWindow("Invite", !isXboxLive);
      HideWindow("FooterABX", !isXboxLive);
      HideWindow("FooterAB", isXboxLive);

      // Make sure the local players are marked as ready
      if(session != null) {
        session.LocalPlayersReady = true;
      }

      base.OnOpen(param);
      // The list is filled at once and the timer restarted, so the next refresh comes 800 ms after
      // opening.
      RefreshPlayersList();
      mRefreshTimer.Clear();
    }

    /// <summary>
    /// Only ever grants host controls; it does not recheck IsHost.
    /// </summary>
    public void OnHostChanged() {
      HideWindow("StartRace", false);
      EnableButton("Track", true);
      EnableButton("ReverseTrack", true);
      EnableButton("Laps", true);
      EnableButton("Collisions", true);
    }

    protected override void OnClose(bool closingAllLayers) {
      RegisterSpinnerCallback("Collisions", null);
      base.OnClose(closingAllLayers);

      ISession session = Session;
      if(session != null) {
        session.LocalPlayersReady = false;
      }
    }

    /// <summary>
    /// Quitting is not immediate: the dialog's confirm callback, OnConfirmQuitSession, performs the
    /// cancel and the disconnect.
    /// </summary>
    protected override void OnCancel(TAction action, EControllerId controllerId) {
      CDialogParams param = new CDialogParams(OnConfirmQuitSession, null);
      Engine.Gui.API.LayerManager.OpenLayer("QuitSessionDialog", param);
    }

    protected override void OnXButtonPressed(TAction action, EControllerId controllerId) {
      base.OnXButtonPressed(action, controllerId);
      ISession session = Session;
      IController controller = Engine.Input.API.ControllerManager.GetActiveController(0);

      if(session != null && session.IsXboxLive && controller != null) {
        try {
          Guide.ShowGameInvite(controller.PlayerIndex, null);
        } catch {}
      }
    }

    public void OnSessionEnded() {
      OnConfirmQuitSession();
    }

    /// <summary>
    /// Walks Player1Name, Player2Name and so on until a slot has no label, so the slot count comes
    /// from the layout. With four labels, indexes 0 to 3 are processed and index 4 ends the loop.
    /// Each slot is cleared and its icons hidden first. It is then filled only if the session has a
    /// player at that index, showing either the ready or the busy icon.
    /// </summary>
    public void RefreshPlayersList() {
      bool readPlayers = true;

      // Players names are displayed in labels named "PlayerXName"
      for(int index = 0; readPlayers; ++index) {
        readPlayers = false;

        string windowPrefix = "Player" + (index + 1).ToString();
        
        if(GetWindow(windowPrefix + "Name") is CLabel) {
          readPlayers = true;
          string readyIconWindow = windowPrefix + "IconReady";
          string busyIconWindow = windowPrefix + "IconBusy";

          HideWindow(readyIconWindow, true);
          HideWindow(busyIconWindow, true);

          CLabel playerLabel = (CLabel)GetWindow(windowPrefix + "Name");
          playerLabel.Text = null;

          ISession session = Session;
          if(session != null && index < session.AllPlayersCount) {
            IPlayer player = session.GetPlayerByIndex(index);
            if(player != null) {
              playerLabel.Text = new StringBuilder(player.Name);
              HideWindow(player.IsReady ? readyIconWindow : busyIconWindow, false);
            }
          }
        }
      }
    }

    public override void Update(TTime elapsed) {
      base.Update(elapsed);
      ReceiveMessages();
      UpdateRaceInProgressDisplay();

      mRefreshTimer += elapsed;

      // The list refresh and the ended-session check run only once more than 800 ms have gathered,
      // not every frame.
      if(mRefreshTimer.Milliseconds > 800) {
        mRefreshTimer.Clear();
        RefreshPlayersList();

        ISession session = Session;
        if(session != null && session.HasEnded) {
          // All remote players have left the session
          OnSessionEnded();
        }
      }
    }

    void UpdateRaceInProgressDisplay() {
      ISession session = Session;
      bool raceInProgress = (session != null && session.IsPlaying);

      HideWindow("RaceInProgress", !raceInProgress);
    }

    /// <summary>
    /// The host may start only when all players are ready. A lone host is asked to confirm, and the
    /// dialog's confirm callback starts anyway. A non-host reaches this from a received START_RACE
    /// message and goes straight to the local start.
    /// </summary>
    protected override void OnStartRace() {
      ISession session = Session;

      if(session != null) {
        if(session.IsHost) {
          if(session.AreAllPlayersReady) {
            if(session.AllPlayersCount > 1) {
              OnConfirmStartRace();
            }
            else {
              CDialogParams param = new CDialogParams(OnConfirmStartRace, null);
              Engine.Gui.API.LayerManager.OpenLayer("NotEnoughPlayersDialog", param);
            }
          }
          else {
            Engine.Gui.API.LayerManager.OpenLayer("PlayersNotReadyDialog", null);
          }
        }
        else {
          // This player is not the host
          OnConfirmStartRace();
        }
      }
    }

    private void OnConfirmStartRace() {
      ISession session = Session;

      // Only the host tells the others to start and starts the session game. Every peer, host
      // included, then runs the base start, which closes any vehicle setup menu, starts the race
      // in the game mode and closes this screen.
      if(session != null && session.IsHost) {
        CMessage msg = new CMessage((int)MessageId.START_RACE, true, true, false);
        session.SendMessageToAllPlayers((int)MessageChannel.SETUP_SCREENS, msg);
        session.StartGame();
      }

      // After this, collisions are enabled when the Collisions spinner is at index 0 and disabled
      // otherwise.
      base.OnStartRace();

      // Enable/disable collisions between trucks
      Engine.Physics.API.Simulator.EnableCollisions(1, 1, GetSpinnerValue("Collisions") == 0);
    }

    private void OnConfirmQuitSession() {
      // Calls the CRaceSetupMenu cancel directly, skipping this class's override, which would open
      // the quit dialog again. That closes the screen and lets the game mode cancel its setup
      // before the session is dropped.
      base.OnCancel(default(TAction), default(EControllerId));
      Engine.Online.API.SessionManager.Disconnect();
    }
    
    protected override void OnOpenVehicleSetupMenu() {
      base.OnOpenVehicleSetupMenu();
    }

    protected override void OnCloseVehicleSetupMenu() {
      base.OnCloseVehicleSetupMenu();
      // Whenever the vehicle setup submenu closes, the local player's vehicle choice goes to every
      // player.
      SendVehicleSetupMessage(null);
    }

    protected override void OnTrackSelection(CSpinner spinner, int spinnerValue) {
      base.OnTrackSelection(spinner, spinnerValue);
      SendRaceSetupMessage(null);
    }

    protected override void OnReverseTrack(CSpinner spinner, int spinnerValue) {
      base.OnReverseTrack(spinner, spinnerValue);
      SendRaceSetupMessage(null);
    }

    protected override void OnLapSelection(CSpinner spinner, int spinnerValue) {
      base.OnLapSelection(spinner, spinnerValue);
      SendRaceSetupMessage(null);
    }

    /// <summary>
    /// Only broadcasts; the collisions value stays in the spinner and is read when the race starts.
    /// </summary>
    private void OnCollisionSelection(CSpinner spinner, int spinnerValue) {
      SendRaceSetupMessage(null);
    }

    /// <summary>
    /// Drains every queued message for the first local player, and unknown codes are skipped. A
    /// message whose type does not match its code becomes null through the as cast, and the handler
    /// ignores it.
    /// </summary>
    private bool ReceiveMessages() {
      ISession session = Session;

      if(session != null) {
        IPlayer localPlayer = session.FirstLocalPlayer;

        if(localPlayer != null) {
          while(localPlayer.MessagesAvailable) {
            CMessage msg = localPlayer.RetrieveMessage();

            if(msg != null) {
              switch((MessageId)msg.Code) {
                case MessageId.START_RACE:
                OnStartRace();
                break;

                case MessageId.RACE_SETUP:
                OnRaceSetupMessage(msg as CRaceSetupMessage);
                break;

                case MessageId.VEHICLE_SETUP:
                OnVehicleSetupMessage(msg as CVehicleSetupMessage);
                break;
              }
            }
          }
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Spinners are set first, then the CRaceSetupMenu handlers run directly instead of this
    /// class's overrides, so applying a received setup never sends another one out. Collisions has
    /// no such handler.
    /// </summary>
    private void OnRaceSetupMessage(CRaceSetupMessage msg) {
      if(msg != null) {
        SetSpinnerValue("Track", msg.TrackSpinnerValue);
        SetSpinnerValue("ReverseTrack", msg.ReverseSpinnerValue);
        SetSpinnerValue("Laps", msg.LapsSpinnerValue);
        SetSpinnerValue("Collisions", msg.CollisionsSpinnerValue);

        base.OnTrackSelection(GetWindow("Track") as CSpinner, msg.TrackSpinnerValue);
        base.OnReverseTrack(GetWindow("ReverseTrack") as CSpinner, msg.ReverseSpinnerValue);
        base.OnLapSelection(GetWindow("Laps") as CSpinner, msg.LapsSpinnerValue);
      }
    }

    /// <summary>
    /// Only the host sends. A null destPlayer means every player; otherwise only that player
    /// receives it.
    /// </summary>
    public void SendRaceSetupMessage(IPlayer destPlayer) {
      ISession session = Session;

      if(session != null && session.IsHost) {
        CRaceSetupMessage msg = new CRaceSetupMessage();
        msg.TrackSpinnerValue = GetSpinnerValue("Track");
        msg.ReverseSpinnerValue = GetSpinnerValue("ReverseTrack");
        msg.LapsSpinnerValue = GetSpinnerValue("Laps");
        msg.CollisionsSpinnerValue = GetSpinnerValue("Collisions");

        if(destPlayer != null) {
          session.SendMessageToPlayer((int)MessageChannel.SETUP_SCREENS, msg, destPlayer);
        }
        else {
          session.SendMessageToAllPlayers((int)MessageChannel.SETUP_SCREENS, msg);
        }
      }
    }

    /// <summary>
    /// Applies a peer's avatar and vehicle choice to that player's CustomData; unknown ids and
    /// other CustomData types are ignored.
    /// </summary>
    private void OnVehicleSetupMessage(CVehicleSetupMessage msg) {
      if(msg != null) {
        ISession session = Engine.Online.API.SessionManager.Session;
        IPlayer player = (session != null) ? session.GetPlayerById(msg.PlayerId) : null;

        if(player != null) {
          CRemoteDriverProperties driverProps = player.CustomData as CRemoteDriverProperties;

          if(driverProps != null) {
            driverProps.AvatarDescription = msg.AvatarDescription;
            driverProps.VehicleModelIndex = msg.VehicleModelIndex;
            driverProps.VehicleTextureIndex = msg.VehicleTextureIndex;
          }
        }
      }
    }

    /// <summary>
    /// Unlike race setup, any peer may send this. It carries the first local player's id, the
    /// vehicle indices from the slot 0 controller's profile and that controller's avatar.
    /// </summary>
    public void SendVehicleSetupMessage(IPlayer destPlayer) {
      ISession session = Session;
      IController controller = Engine.Input.API.ControllerManager.GetActiveController(0);
      
      // Determine configuration based on the local profile data
      if(session != null && controller != null) {
        CProfileData profileData = controller.ProfileData as CProfileData;
        IPlayer player = session.FirstLocalPlayer;

        if(profileData != null && player != null) {
          CVehicleSetupMessage msg = new CVehicleSetupMessage();
          msg.PlayerId = player.Id;
          msg.VehicleModelIndex = profileData.VehicleModelIndex;
          msg.VehicleTextureIndex = profileData.VehicleTextureIndex;
          msg.AvatarDescription = controller.Avatar;

          if(destPlayer != null) {
            session.SendMessageToPlayer((int)MessageChannel.SETUP_SCREENS, msg, destPlayer);
          }
          else {
            session.SendMessageToAllPlayers((int)MessageChannel.SETUP_SCREENS, msg);
          }
        }
      }
    }
  }
}
