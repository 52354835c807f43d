/*
 * Plays arcade mode end to end through Game.Play in the bought version, starting from a profile
 * saved at a chosen stage. Screens are read by index: the first screen, then one per command.
 * Adding or removing a command therefore shifts every index checked after it. The tests cover
 * unlocking the next race, track and score files after a met objective, the navigation limits, a
 * missed objective, the last race, the best place per difficulty, and persistence of the vehicle
 * setup.
 */
using System.IO;
using Xunit;

namespace OffRoad.Tests {
  public class ArcadeTests : Game {
    // From the main menu to the arcade setup, focus on PreviousRace; then from there to StartRace.
    private static readonly string[] Arcade = { "a", "down", "down", "a" };
    /// <summary>
    /// Six downs reach StartRace, "a" starts it, and the 4200 ms wait passes before the driving
    /// commands begin.
    /// </summary>
    private static readonly string[] Start = { "down", "down", "down", "down", "down", "down", "a", "wait 4200" };

    public ArcadeTests() {
      // Arcade is disabled in trial, so the base constructor's trial setting is overridden here;
      // Dispose sets trial mode again.
      SetTrialMode(false);
    }

    // Player one's profile as the game keeps it, at an arcade stage.
    private static CProfileData SaveProfile(int stage) {
      // The stage is zero-based: stage 5 shows "Race 6/8", and RaceCount 8 gives the "/8". The
      // profile is saved before Play so that the game loads it.
      CProfileData profile = new CProfileData("Player One") { ArcadeModeStage = stage, RaceCount = 8 };
      profile.Save();
      return profile;
    }

    [Fact]
    public void ReachingTheObjectiveUnlocksTheNextRaceAndItsTrackAndScores() {
      SaveProfile(5);
      // Index trace: screens[4] follows Arcade, screens[11] follows Start's "a", and screens[16]
      // follows the second "a" after the drive and the wait.
      var screens = Play(Arcade, Start, "drive 50000", "wait 20000", "a", "a", "a", "b", "a", "right", "right", "right", "right", "right", "right");

      Assert.Contains("RaceNumber: Race 6/8", screens[4]);
      Assert.Contains("ObjectiveDescription: Finish in the top three.", screens[4]);
      Assert.Contains("* race on Dune Valley, laps: 2", screens[11]);
      Assert.Matches("^(\\* .*\\n)*-- ObjectiveAchievedDialog --", screens[16]);
      Assert.Contains("RaceNumber: Race 7/8", screens[16]);
      Assert.Contains("Minimap [minimap_quarry]", screens[16]);
      // The met objective writes the same score line to both the local and the global score files
      // under Storage.
      Assert.Contains("3|100|Player One", File.ReadAllText(Path.Combine(Storage, "local.scores")));
      Assert.Contains("3|100|Player One", File.ReadAllText(Path.Combine(Storage, "global.scores")));
      Assert.Contains("<Track: Quarry>", screens[25]);
      // The right presses step the track spinner to Quarry, which no longer carries the
      // UnlockInArcadeMode mark.
      Assert.DoesNotContain("UnlockInArcadeMode", screens[25]);

      // A fresh run starts at Race 7/8, so the advanced stage was saved to the profile.
      Assert.Contains("RaceNumber: Race 7/8", Play(Arcade)[4]);
    }

    [Fact]
    public void PreviousAndNextStayWithinTheUnlockedRacesAndDifficultySetsTheLaps() {
      SaveProfile(1);
      var screens = Play(Arcade, "a", "down", "a", "down", "right", "down", "down", "down", "down", "a");

      Assert.Contains("RaceNumber: Race 2/8", screens[4]);
      // At stage 1, NextRace is disabled because no later race is unlocked. Pressing PreviousRace
      // moves to Race 1/8, which disables PreviousRace in turn.
      Assert.Contains("> [PreviousRace]\n  [NextRace] (disabled)", screens[4]);
      Assert.Contains("<Track: Desert Loop> (disabled)", screens[4]);
      Assert.Contains("RaceNumber: Race 1/8", screens[5]);
      Assert.Contains("[PreviousRace] (disabled)\n  [NextRace]\n", screens[5]);
      Assert.Contains("RaceNumber: Race 2/8", screens[7]);
      // The lap count is locked in arcade. The "right" at screens[9] changes it from 2 to 3, and
      // the race then starts at MEDIUM with 3 laps.
      Assert.Contains("<Laps: 2 laps> (disabled)", screens[7]);
      Assert.Contains("<Laps: 3 laps> (disabled)", screens[9]);
      Assert.Contains("* race on Desert Loop, laps: 3, difficulty: MEDIUM", screens[14]);
    }

    [Fact]
    public void MissingTheObjectiveKeepsTheRace() {
      // No profile is saved, so play starts at Race 1/8. Fourth place misses the objective, keeps
      // the same race and records no best result.
      var screens = Play(Arcade, Start, "drive 1000", "wait 45000", "drive 40000", "a", "a");

      Assert.Contains("* sound 4thPlace", screens[15]);
      Assert.Matches("^(\\* .*\\n)*-- ObjectiveFailedDialog --", screens[17]);
      Assert.Contains("RaceNumber: Race 1/8", screens[17]);
      Assert.Contains("BestResultDescription: (none yet)", screens[17]);
    }

    [Fact]
    public void TheLastRaceCompletesArcadeMode() {
      SaveProfile(7);
      // Stage 7 is the last of eight, so winning shows ArcadeModeCompletedDialog instead of
      // unlocking another race.
      var screens = Play(Arcade, Start, "drive 55000", "wait 20000", "a", "a");

      Assert.Contains("RaceNumber: Race 8/8", screens[4]);
      Assert.Matches("^(\\* .*\\n)*-- ArcadeModeCompletedDialog --", screens[16]);
      Assert.Contains("BestResultDescription: 1st place", screens[16]);
    }

    [Fact]
    public void TheProfileKeepsTheBestPlacePerDifficulty() {
      CProfileData profile = SaveProfile(0);
      // Of the 2nd and 3rd results for the first difficulty, the better one, 2nd, is kept. The
      // first argument selects the difficulty that the right presses step through: screens[7] has
      // no result yet, and screens[8] shows the 1st stored under index 2.
      profile.SetRaceResult(0, 0, 2);
      profile.SetRaceResult(0, 0, 3);
      profile.SetRaceResult(2, 0, 1);
      profile.Save();
      var screens = Play(Arcade, "down", "down", "right", "right");

      Assert.Contains("BestResultDescription: 2nd place", screens[4]);
      Assert.Contains("BestResultDescription: (none yet)", screens[7]);
      Assert.Contains("BestResultDescription: 1st place", screens[8]);
    }

    [Fact]
    public void TheVehicleSetupIsKeptInTheProfile() {
      string[] vehicleSetup = { "a", "a", "down", "down", "down", "down", "a" };
      var screens = Play(vehicleSetup, "right", "right", "down", "right", "down", "right", "b", "a");
      Assert.StartsWith("-- VehicleSetupScreen --\n> <Color: Red>", screens[7]);
      Assert.StartsWith("-- RaceSetupMenu --", screens[14]);
      Assert.Contains("<Color: Green>\n  <Autobrakes: Off>\n  <Steering: Sensitive>\n  <Vibration: On>", screens[15]);

      // A second run shows the same choices on the setup screen, so they were kept in the profile.
      Assert.Contains("<Color: Green>\n  <Autobrakes: Off>\n  <Steering: Sensitive>\n  <Vibration: On>", Play(vehicleSetup)[7]);
    }
  }
}
