/*
 * Tests split screen and online play through Game.Play with the game bought. mRemote is a second
 * CSession on the same in-process network and acts as the remote machine. Actions placed among the
 * commands make it host, join, send, start, leave or end at exact points in the command stream.
 * Received drains its inbox to check what the game sent. Screen indices count the start screen
 * plus one screen per string command; Actions add no screen.
 */
using System;
using Engine.Input.API;
using Engine.Online;
using Engine.Online.API;
using Engine.Games.Racing;
using Xunit;

namespace OffRoad.Tests {
  // Split screen with a second controller, and online play, where a second session object on the
  // stand-in's network plays the remote machine.
  public class MultiplayerTests : Game {
    // From the main menu to the multiplayer menu's buttons, and from the online setup's track to StartRace.
    private static readonly string[] Local = { "down", "a", "a" };
    private static readonly string[] SystemLink = { "down", "a", "down", "a" };
    private static readonly string[] XboxLive = { "down", "a", "down", "down", "a" };
    private static readonly string[] StartRace = { "down", "down", "down", "down", "down", "a" };

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own remote session.
    /// </summary>
    private readonly CSession mRemote = new CSession("Remote Racer", null);

    public MultiplayerTests() {
      SetTrialMode(false);
    }

    // The remote machine hosts a session, or joins the game's and opens its setup (ready).
    private Action Host(bool xboxLive, int major = 1) {
      // The xboxLive flag decides which sessions list shows this session, and the major version is
      // compared with the game's: 2.0 gives NewerVersionDialog, 0.9 gives OlderVersionDialog.
      return () => { mRemote.Enter(new CNetworkSession(xboxLive, new Version(major, 0, 0, 0))); };
    }

    private Action JoinTheGame(bool ready = true) {
      return () => {
        // Joins the network of the game's current session, so this must run after the game has
        // created one, for example after "x" in the online setup. LocalPlayersReady shows as the
        // Ready or Busy icon on the host.
        mRemote.Enter(((CSession)SessionManager.Session).Network);
        mRemote.LocalPlayersReady = ready;
      };
    }

    // The last message of a kind that reached the remote machine.
    private T Received<T>(MessageId id) where T : CMessage {
      CMessage message, last = null;
      // Reads every queued message and keeps the last one with the matching code, or null if none
      // matched. Later calls therefore see only newer messages.
      while((message = mRemote.FirstLocalPlayer.RetrieveMessage()) != null) {
        last = message.Code == (int)id ? message : last;
      }
      return (T)last;
    }

    [Fact]
    public void SplitScreenRaceTakesASecondControllerAndReleasesIt() {
      // Commands prefixed "p2" come from the second controller. The second player joins as Guest
      // 2, backs out with "b" and joins again, then races. Afterwards only one active controller
      // remains.
      var screens = Play(Local, "a", "p2 a", "p2 b", "p2 a", "a", "down", "down", "down", "a", "p2 down", "p2 down", "p2 down", "p2 down", "p2 right", "b",
        "down", "a", "wait 4200", "p2 drive 20000", "drive 20000", "a", "a", "b", "p2 a");

      Assert.Contains("Player2PressA", screens[3]);
      Assert.DoesNotContain("Player1PressA", screens[4]);
      Assert.Contains("Player1Name: Player One\n  Player2Name: Guest 2\n  Player1PressA", screens[5]);
      Assert.Contains("Player2PressB", screens[5]);
      Assert.DoesNotContain("Guest 2", screens[6]);
      Assert.Contains("SplitScreenTitle", screens[8]);
      Assert.Contains("* split screen cameras on", screens[8]);
      Assert.Contains("> <Color2: Blue>", screens[17]);
      Assert.Contains("drivers: Player One, Guest 2, Dusty, Rocco", screens[20]);
      Assert.Contains("Name1: Guest 2", screens[23]);
      Assert.Contains("Name4: Player One", screens[23]);
      Assert.StartsWith("-- RaceSetupMenu --", screens[25]);
      Assert.Contains("* split screen cameras off", screens[26]);
      Assert.StartsWith("-- MultiplayerMenu --", screens[27]);
      Assert.Equal(1, ControllerManager.ActiveControllersCount);
    }

    [Fact]
    public void SessionsScreenListsTheSessionsOfItsKindRefreshesAndJoins() {
      // The remote's Xbox Live session is not listed under System Link until another System Link
      // session appears and "y" refreshes the list. A joining player is listed after the host,
      // with no StartRace and the track disabled.
      var screens = Play(Host(true), XboxLive, "b", "down", "a", (Action)(() => { new CSession("Other Racer", null).Enter(new CNetworkSession(false, new Version(1, 0, 0, 0))); }), "y", "a");

      Assert.Contains("XboxLiveTitle", screens[5]);
      Assert.Contains("> Remote Racer      1/4   1.0  Waiting", screens[5]);
      Assert.Contains("SystemLinkTitle", screens[8]);
      Assert.Contains("Status: No sessions found.", screens[8]);
      Assert.DoesNotContain("[Join]", screens[8]);
      Assert.Contains("> Other Racer       1/4   1.0  Waiting", screens[9]);
      Assert.Contains("Player1Name: Other Racer\n  Player1IconBusy [icon_busy]\n  Player2Name: Player One\n  Player2IconReady", screens[10]);
      Assert.DoesNotContain("StartRace", screens[10]);
      Assert.Contains("<Track: Canyon Run> (disabled)", screens[10]);
    }

    [Fact]
    public void ASessionOfAnotherVersionCannotBeJoined() {
      // The remote's player count stays 1, so neither version dialog led to a join.
      var screens = Play(Host(false, 2), SystemLink, "a", "a", (Action)(() => { new CSession("Old Racer", null).Enter(new CNetworkSession(false, new Version(0, 9, 0, 0))); }), "y", "down", "a");

      Assert.Contains("Remote Racer      1/4   2.0  Waiting", screens[4]);
      Assert.StartsWith("-- NewerVersionDialog --", screens[5]);
      Assert.StartsWith("-- SessionsScreen --", screens[6]);
      Assert.StartsWith("-- OlderVersionDialog --", screens[9]);
      Assert.Equal(1, mRemote.AllPlayersCount);
    }

    [Fact]
    public void AnAcceptedInvitationClosesAllLayersAndJoinsTheInvitingSession() {
      // The accepted invitation arrives while the main menu is open. The screen after "x" shows
      // the invite, then the online setup with the remote as host; the remote now counts two
      // players.
      var screens = Play(Host(true), "down", (Action)(() => { SessionManager.AcceptInvitation(mRemote.Network); }), "x");

      Assert.Matches("^\\* game invite sent by player One\n-- OnlineRaceSetupMenu --\n(.*\n)*-- OnlineRaceGameMode --\n?$", screens[2]);
      Assert.Contains("Player1Name: Remote Racer", screens[2]);
      Assert.Contains("[Invite]", screens[2]);
      Assert.Contains("FooterABX", screens[2]);
      Assert.Equal(2, mRemote.AllPlayersCount);
    }

    [Fact]
    public void TheHostsSetupReachesTheOthersAndItsStartStartsEveryRace() {
      var screens = Play(SystemLink, "x", JoinTheGame(), (Action)(() => {
        // The remote sends its vehicle texture 2 before the game starts. The "right" moves the
        // track spinner to 1, which the remote receives as RACE_SETUP, and the game keeps texture
        // 2 in its record of the remote player.
        mRemote.SendMessageToAllPlayers(1, new CVehicleSetupMessage() { PlayerId = mRemote.Id, VehicleTextureIndex = 2 });
      }), "wait 1000", "right", StartRace);

      Assert.Contains("[StartRace]", screens[5]);
      Assert.Contains("Player2Name: Remote Racer\n  Player2IconReady", screens[6]);
      Assert.Equal(1, Received<CRaceSetupMessage>(MessageId.RACE_SETUP).TrackSpinnerValue);
      Assert.Contains("* race on Desert Loop, laps: 1, difficulty: EASY, drivers: Player One, Remote Racer, Dusty, Rocco", screens[13]);
      Assert.Contains("* collisions between groups 1 and 1 on", screens[13]);
      Assert.True(mRemote.IsPlaying);
      Assert.Equal(2, ((CRemoteDriverProperties)SessionManager.Session.GetPlayerById(mRemote.Id).CustomData).VehicleTextureIndex);
    }

    [Fact]
    public void TheHostStartsWhenEveryPlayerIsReadyAndAsksWhenAlone() {
      // Alone, StartRace asks with NotEnoughPlayersDialog, and "a" then starts with AI drivers
      // filling the grid. With a remote that is not ready, PlayersNotReadyDialog shows its Busy
      // icon, and the race starts once the remote is ready.
      var alone = Play(SystemLink, "x", StartRace, "a");
      Assert.StartsWith("-- NotEnoughPlayersDialog --", alone[11]);
      Assert.Contains("drivers: Player One, Dusty, Rocco, Blaze", alone[12]);

      var notReady = Play(SystemLink, "x", JoinTheGame(false), StartRace, "a", (Action)(() => { mRemote.LocalPlayersReady = true; }), "a");
      Assert.StartsWith("-- PlayersNotReadyDialog --", notReady[11]);
      Assert.Contains("Player2IconBusy", notReady[11]);
      Assert.Contains("drivers: Player One, Remote Racer, Dusty, Rocco", notReady[13]);
    }

    [Fact]
    public void WhenTheHostLeavesTheNextPlayerHostsAndMayRestart() {
      // The remote hosts, sends START_RACE and starts, so the game's Restart is disabled. After
      // the remote leaves, the game becomes host and Restart is enabled.
      var screens = Play(Host(false), SystemLink, "a", (Action)(() => {
        mRemote.LocalPlayersReady = true;
        mRemote.SendMessageToAllPlayers(1, new CMessage((int)MessageId.START_RACE, true, true, false));
        mRemote.StartGame();
      }), "wait 100", "start", "b", (Action)(() => { mRemote.Leave(); }), "wait 100", "start");

      Assert.Contains("drivers: Player One, Remote Racer, Dusty, Rocco", screens[6]);
      Assert.Contains("[Restart] (disabled)", screens[7]);
      Assert.Contains("Remote Racer has left the session\n  You are the new host", screens[9]);
      Assert.Contains("PositionDigits: 1/3", screens[9]);
      Assert.Contains("> [Restart]\n", screens[10]);
    }

    [Fact]
    public void AnEndedSessionIsLeftWithADialogAndBAsksBeforeLeaving() {
      // When the remote ends the session, a dialog returns the game to the multiplayer menu and
      // clears SessionManager.Session. Pressing "b" in the setup asks first; "a" then leaves, and
      // the remote is left as host with one player.
      var ended = Play(SystemLink, "x", JoinTheGame(), (Action)(() => { mRemote.End(); }), "wait 1000");
      Assert.Matches("^-- SessionDisconnectedDialog --\n.*\n-- MultiplayerMenu --", ended[6]);
      Assert.Null(SessionManager.Session);

      var quit = Play(SystemLink, "x", JoinTheGame(), "b", "a");
      Assert.StartsWith("-- QuitSessionDialog --", quit[6]);
      Assert.StartsWith("-- MultiplayerMenu --", quit[7]);
      Assert.True(mRemote.IsHost);
      Assert.Equal(1, mRemote.AllPlayersCount);
    }

    [Fact]
    public void ADriverWhoHasNotFinishedLongAfterTheWinnerIsDisqualified() {
      // Neither human drives. After the long waits the game shows DisqualifiedDialog, returns to
      // the online setup, and the remote is no longer playing.
      var screens = Play(SystemLink, "x", JoinTheGame(), StartRace, "wait 4200", "wait 40000", "wait 10000");

      Assert.Contains("-- DriverDisplay --", screens[13]);
      Assert.Matches("^-- DisqualifiedDialog --\n.*\n-- OnlineRaceSetupMenu --", screens[14]);
      Assert.False(mRemote.IsPlaying);
    }
  }
}
