/*
 * End-to-end tests that drive the off-road racing game through scripted input and check the text
 * dumps of the screens it shows. Each test passes button names, timed commands such as "wait",
 * "drive", "steer" or "rewind", and occasionally a lambda to the inherited Play, then asserts on
 * the returned screens by index. Reusable prefixes are shared through static arrays. Trial mode
 * and the local score file are also set or read between runs, so later Play calls can see what
 * earlier ones changed.
 */
using System.IO;
using System.Text.RegularExpressions;
using Engine.Games.Racing;
using Engine.Gui.API;
using Xunit;

namespace OffRoad.Tests {
  /// <summary>
  /// Play, SetTrialMode, Storage and LayerManager all come from the Game base class, so each test
  /// runs against the game's state as Game sets it up.
  /// </summary>
  public class RaceTests : Game {
    // From the main menu to the single race's setup, focus on the track; then from there to StartRace.
    private static readonly string[] SingleRace = { "a", "a" };
    private static readonly string[] Start = { "down", "down", "down", "down", "down", "a" };

    [Fact]
    public void SingleRaceSetupReachesTheRaceAlsoAfterLeavingAndComingBack() {
      var screens = Play(SingleRace, "down", "down", "down", "right", "up", "up", "up", "right", "down", "right", "down", "right", "b", "a", Start);

      Assert.Contains("SingleRaceTitle", screens[2]);
      Assert.DoesNotContain("TimeTrialTitle", screens[2]);
      Assert.Contains("Minimap [minimap_desert_loop]", screens[10]);
      Assert.Contains("* race on Desert Loop (reversed), laps: 2, difficulty: MEDIUM, drivers: Player One, Dusty, Rocco, Blaze", screens[22]);
    }

    [Fact]
    public void LockedTracksCannotBeStartedAndBGoesBack() {
      var trial = Play(SingleRace, "right", "right", "right", "down", "down", "down", "down", "down", "a", "b");
      Assert.Contains("LockedPanel [locked]", trial[5]);
      Assert.Contains("FullVersion", trial[5]);
      Assert.Contains("> [StartRace] (disabled)", trial[10]);
      Assert.StartsWith("-- RaceSetupMenu --", trial[11]);
      Assert.StartsWith("-- SinglePlayerMenu --", trial[12]);

      // The second Play runs with trial mode off. The same track then loses LockedPanel and the
      // FullVersion prompt, but StartRace stays disabled until the track is unlocked in arcade
      // mode.
      SetTrialMode(false);
      var bought = Play(SingleRace, "right", "right", "right", "right", "right", "right");
      Assert.DoesNotContain("LockedPanel", bought[5]);
      Assert.Contains("UnlockInArcadeMode", bought[8]);
      Assert.DoesNotContain("FullVersion", bought[8]);
      Assert.Contains("[StartRace] (disabled)", bought[8]);
    }

    [Fact]
    public void ARaceIsCountedDownDrivenFinishedAndShownOnThePodium() {
      var screens = Play(SingleRace, "down", "down", "right", "down", "down", "down", "a", "wait 1000", "wait 3200",
        "drive 6000", "reverse 6000", "steer left 2000", "wait 2000", "drive 40000", "wait 20000", "a", "a");

      Assert.Contains("Black3 [light_black]", screens[9]);
      Assert.Contains("TimeDigits: 0:00.00", screens[10]);
      Assert.Contains("* sound Countdown3", screens[10]);
      Assert.Contains("Red1 [light_red]", screens[10]);
      Assert.Contains("* sound CountdownGo", screens[11]);
      Assert.Contains("Green3 [light_green]", screens[11]);
      Assert.Contains("SpeedDigits: 89", screens[12]);
      Assert.Contains("WrongWay", screens[13]);
      Assert.Contains("OutOfBounds", screens[14]);
      Assert.Contains("* sound OhNo", screens[15]);
      Assert.DoesNotContain("OutOfBounds", screens[15]);
      Assert.Contains("* sound FinalLap", screens[16]);
      Assert.Contains("CheckeredFlag", screens[17]);
      // The finishing place depends on the race, so it is read from "PositionDigits: n/4" and
      // reused. The sound and the podium label must both use that same place, and the ordinal
      // suffix is matched loosely.
      string place = Regex.Match(screens[17], @"PositionDigits: (\d)/4").Groups[1].Value;
      Assert.Matches(@"\* sound " + place + "(st|nd|rd|th)Place", screens[16]);
      Assert.Single(Regex.Matches(screens[17], @"Place\d: " + place + "(st|nd|rd|th) place"));
      // The classification's first row shows the winner's absolute time. The second row shows its
      // gap as "+0:0x", so the times are checked for format rather than exact values.
      Assert.Matches(@"Name1: [\w ]+\n  Time1: 0:\d\d\.\d\n  Pos2: 2\n  Name2: [\w ]+\n  Time2: \+0:0\d", screens[17]);
      Assert.Contains("-- ClassificationDisplay --", screens[17]);
      Assert.Contains("* camera FlyBy flies", screens[18]);
      // Event lines starting with "* ", such as the fly-by camera line, may come before the podium
      // dialog header, and nothing else may.
      Assert.Matches("^(\\* .*\n)*-- PodiumDialog --", screens[18]);
      Assert.StartsWith("-- RaceSetupMenu --", screens[19]);
    }

    [Fact]
    public void PauseStopsTheClockRestartCountsDownAgainAndQuitReturnsToTheSetup() {
      var screens = Play(SingleRace, Start, "wait 4500", "drive 1000", "start", "wait 1000", "a", "start", "down", "a");

      Assert.StartsWith("-- PauseMenu --", screens[11]);
      Assert.Contains("TimeDigits: 0:01.35", screens[11]);
      // Both dumps show 0:01.35 even though "wait 1000" ran between them, which proves the race
      // clock is frozen while the pause menu is open.
      Assert.Contains("TimeDigits: 0:01.35", screens[12]);
      Assert.Contains("* race on Canyon Run", screens[13]);
      Assert.Contains("TimeDigits: 0:00.00", screens[13]);
      Assert.StartsWith("-- RaceSetupMenu --", screens[16]);
      Assert.DoesNotContain("DriverDisplay", screens[16]);
    }

    [Fact]
    public void RewindingStopsAtItsLimitAndEveryThirdRespawnSaysGetBackInTheRace() {
      var screens = Play(SingleRace, Start, "wait 4200", "drive 3000", "rewind 1000", "rewind 5000", "drive 100",
        "steer left 2000", "wait 2000", "steer right 2000", "wait 2000", "steer left 2000", "wait 2000");

      Assert.Contains("Rewinding", screens[11]);
      // The second rewind asks for 5000 ms, more than the rewind allows, so the rewind indicator
      // is replaced by the limit message.
      Assert.Contains("RewindLimit", screens[12]);
      Assert.DoesNotContain("Rewinding", screens[12]);
      Assert.DoesNotContain("Rewind", screens[13]);
      // Each left or right steer drives the car out of bounds. The first two respawns play OhNo
      // and the third plays GetBackInTheRace.
      Assert.Contains("* sound OhNo", screens[15]);
      Assert.Contains("* sound OhNo", screens[17]);
      Assert.Contains("* sound GetBackInTheRace", screens[19]);
    }

    [Fact]
    public void TimeTrialSetsANewTargetThatTheNextOneShows() {
      string[] timeTrial = { "a", "down", "a", "down", "down", "down", "down", "a", "wait 4200", "drive 20000" };
      var screens = Play(timeTrial);
      Assert.Contains("<ReverseTrack: No> (disabled)", screens[3]);
      Assert.DoesNotContain("Difficulty", screens[3]);
      Assert.Contains("drivers: Player One\n", screens[8]);
      Assert.Contains("TargetTimeDigits: 0:20.00", screens[8]);
      Assert.Contains("NewTarget", screens[10]);
      Assert.Contains("BestDigits: 0:17.00", screens[10]);
      // The score file stores fields separated by '|'. Here 17000 is the best lap in milliseconds,
      // matching 0:17.00 on screen.
      Assert.Contains("10|17000|Player One", File.ReadAllText(Path.Combine(Storage, "local.scores")));

      // A second run on the same storage reads the saved score, so the target drops from the
      // 0:20.00 shown before any score existed to 0:17.00.
      var next = Play(timeTrial);
      Assert.Contains("TargetTimeDigits: 0:17.00", next[8]);
      Assert.DoesNotContain("NewTarget", next[10]);
    }

    [Fact]
    public void AReversedTrackKeepsItsTarget() {
      // The time-trial menu shows ReverseTrack as disabled, so the lambda sets it directly on the
      // current race parameters of the TimeTrialGameMode layer between inputs.
      var screens = Play("a", "down", "a", () => { ((IGameMode)LayerManager.GetLayer("TimeTrialGameMode")).CurrentRaceParams.ReverseTrack = true; },
        "down", "down", "down", "down", "a", "wait 4200", "drive 20000", "a", "a", "down", "down", "down", "down", "a");

      Assert.Contains("* race on Canyon Run (reversed)", screens[8]);
      Assert.DoesNotContain("NewTarget", screens[10]);
      // After the reversed run gives no NewTarget, the next time trial still shows the 0:20.00
      // target.
      Assert.Contains("TargetTimeDigits: 0:20.00", screens[17]);
    }
  }
}
