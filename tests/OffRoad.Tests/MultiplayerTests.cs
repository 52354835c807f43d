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

    private readonly CSession mRemote = new CSession("Remote Racer", null);

    public MultiplayerTests() {
      SetTrialMode(false);
    }

    private Action Host(bool xboxLive, int major = 1) {
      return () => { mRemote.Enter(new CNetworkSession(xboxLive, new Version(major, 0))); };
    }

    private Action JoinTheGame() {
      return () => { mRemote.Enter(((CSession)SessionManager.Session).Network); };
    }

    private CMessage Received(MessageId id) {
      CMessage message;
      while((message = mRemote.FirstLocalPlayer.RetrieveMessage()) != null && message.Code != (int)id) {
      }
      return message;
    }

    [Fact]
    public void SplitScreenRaceTakesASecondControllerAndReleasesIt() {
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
  }
}
