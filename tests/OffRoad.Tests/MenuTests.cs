/*
 * Checks the main menu and its sub-menus through Game.Play, in trial and bought states. It also
 * checks the crash screen when a data file is absent, and the limits on a guest without a profile
 * name. Tests that move or rewrite GameParams.xml put it back in a finally block, because every
 * test reads that one file and Game.cs turns off parallel test runs.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace OffRoad.Tests {
  public class MenuTests : Game {
    [Fact]
    public void StartsAtTheMainMenuAndTakesCommands() {
      var screens = Play("down");

      Assert.StartsWith("-- MainMenu --", screens[0]);
      Assert.Contains("> [SinglePlayer]", screens[0]);
      // screens[0] is the start screen; screens[1] follows "down", which moves the focus to
      // Multiplayer.
      Assert.Contains("> [Multiplayer]", screens[1]);
    }

    [Fact]
    public void AMissingDataFileShowsTheCrashScreen() {
      // Without GameParams.xml, the first screen is CExceptionHandler showing
      // FileNotFoundException instead of the main menu.
      File.Move(GameParams, GameParams + ".away");
      try {
        var screens = Play("down");

        Assert.Contains("-- CExceptionHandler --", screens[0]);
        Assert.Contains("System.IO.FileNotFoundException", screens[0]);
      } finally {
        File.Move(GameParams + ".away", GameParams);
      }
    }

    [Fact]
    public void UnlockOpensTheMarketplaceAndABoughtGameIsSeenWithinHalfASecond() {
      // Four downs focus Unlock, and "a" opens the marketplace. The Action then marks the game
      // bought between two commands. After the first 300 ms no dialog has appeared, while after
      // the second the PurchaseConfirmationDialog replaces Unlock.
      var screens = Play("down", "down", "down", "down", "a", "wait 600", () => SetTrialMode(false), "wait 300", "wait 300");

      Assert.Contains("> [Unlock]", screens[4]);
      Assert.Contains("* marketplace opened for player One", screens[5]);
      Assert.Contains("[Unlock]", screens[6]);
      Assert.DoesNotContain("PurchaseConfirmationDialog", screens[7]);
      Assert.StartsWith("-- PurchaseConfirmationDialog --", screens[8]);
      Assert.DoesNotContain("[Unlock]", screens[8]);
    }

    [Fact]
    public void AGuestMayNeitherBuyNorPlayOnline() {
      string data = File.ReadAllText(GameParams);
      XDocument guest = XDocument.Parse(data);
      // Removing the ProfileName attribute makes the game run as a guest. Unlock then shows
      // PurchaseNotAllowedDialog without opening the marketplace, and once the game is bought,
      // XboxLive shows OnlinePlayNotAllowedDialog.
      guest.Root.Attribute("ProfileName").Remove();
      guest.Save(GameParams);
      try {
        var screens = Play("down", "down", "down", "down", "a");

        Assert.StartsWith("-- PurchaseNotAllowedDialog --", screens[5]);
        Assert.DoesNotContain("marketplace", string.Join("\n", screens));

        SetTrialMode(false);
        Assert.StartsWith("-- OnlinePlayNotAllowedDialog --", Play("down", "a", "down", "down", "a")[5]);
      } finally {
        File.WriteAllText(GameParams, data);
      }
    }

    [Fact]
    public void ABoughtGameHidesUnlock() {
      SetTrialMode(false);

      // Play with no commands returns only the start screen.
      Assert.DoesNotContain("[Unlock]", Play()[0]);
    }

    [Fact]
    public void SinglePlayerHelpFollowsTheFocusAndArcadeIsDisabledInTrial() {
      // The help text follows the focus. On Arcade in trial, the button is disabled and the
      // FullVersion hint appears; moving the focus up hides the hint again.
      var screens = Play("a", "down", "down", "up");

      Assert.Contains("SingleRaceHelp", screens[1]);
      Assert.Contains("TimeTrialHelp", screens[2]);
      Assert.DoesNotContain("SingleRaceHelp", screens[2]);
      Assert.Contains("> [Arcade] (disabled)", screens[3]);
      Assert.Contains("ArcadeHelp", screens[3]);
      Assert.Contains("FullVersion", screens[3]);
      Assert.DoesNotContain("FullVersion", screens[4]);
    }

    [Fact]
    public void ABoughtGameEnablesArcadeWithoutTheFullVersionHint() {
      SetTrialMode(false);
      var screens = Play("a", "down", "down");

      Assert.Contains("> [Arcade]\n", screens[3].Replace("\r", ""));
      Assert.DoesNotContain("FullVersion", screens[3]);
    }

    [Fact]
    public void OptionsAreKeptInTheProfileAcrossARestart() {
      // The volume changes print as 8, 9 and 9. A second Play reads them and the KMH speed display
      // back from the profile in Storage.
      var screens = Play("down", "down", "a", "left", "down", "left", "left", "down", "left", "down", "right");
      Assert.Contains("* volumes: sound 8, music 9, voice 9", screens[9]);

      var restarted = Play("down", "down", "a");
      Assert.Contains("<MusicVolume: 9>", restarted[3]);
      Assert.Contains("<SoundVolume: 8>", restarted[3]);
      Assert.Contains("<VoiceVolume: 9>", restarted[3]);
      Assert.Contains("<SpeedDisplay: KMH>", restarted[3]);
    }

    [Fact]
    public void ScoreBoardsTurnToggleAndShowTheirArrowsAndTitles() {
      Directory.CreateDirectory(Storage);
      // Ten local arcade entries with scores 10 to 100: "Player 10" with 100 ranks first. Ten rows
      // show DownArrow, and moving down shows UpArrow.
      for(int entry = 1; entry <= 10; ++entry) {
        File.AppendAllText(Path.Combine(Storage, "local.scores"), "3|" + entry * 10 + "|Player " + entry + "\n");
      }
      // After opening the boards, "a" turns to the next board (time trial), "x" turns back, and
      // "y" switches from local to global.
      var screens = Play("down", "down", "down", "a", "down", "a", "x", "y");

      Assert.Contains("Description: Arcade mode score", screens[4]);
      Assert.Contains("LocalTitle", screens[4]);
      Assert.Contains("DownArrow", screens[4]);
      Assert.DoesNotContain("UpArrow", screens[4]);
      Assert.Contains("1  Player 10", screens[4]);
      Assert.Contains("UpArrow", screens[5]);
      Assert.Contains("Description: Time trial: Canyon Run", screens[6]);
      Assert.Contains("Description: Arcade mode score", screens[7]);
      Assert.Contains("GlobalTitle", screens[8]);
      Assert.Contains("ToggleLocal", screens[8]);
      Assert.DoesNotContain("LocalTitle", screens[8]);
    }

    [Fact]
    public void MultiplayerHelpFollowsTheFocusOnlinePlayIsDisabledInTrialAndScoresAreShared() {
      var screens = Play("down", "a", "down", "down");

      // Entering the multiplayer menu shares scores with session peers. In trial, SystemLink and
      // XboxLive are disabled and show the FullVersion hint.
      Assert.Contains("* scores shared with session peers", screens[2]);
      Assert.Contains("LocalHelp", screens[2]);
      Assert.Contains("[SystemLink] (disabled)", screens[2]);
      Assert.Contains("[XboxLive] (disabled)", screens[2]);
      Assert.Contains("SystemLinkHelp", screens[3]);
      Assert.Contains("FullVersion", screens[3]);
      Assert.Contains("XboxLiveHelp", screens[4]);
    }

    [Fact]
    public void ABoughtGameEnablesOnlinePlay() {
      SetTrialMode(false);
      var screens = Play("down", "a", "down");

      Assert.Contains("> [SystemLink]\n", screens[3]);
      Assert.Contains("  [XboxLive]\n", screens[3]);
      Assert.DoesNotContain("FullVersion", screens[3]);
    }
  }
}
