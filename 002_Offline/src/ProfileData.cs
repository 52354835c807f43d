/*
 * Per-profile save data for arcade progress: the arcade stage, the count of unlocked tracks and,
 * for each arcade race, the best finishing position at each of three difficulties. Results are
 * recorded through SetRaceResult, read back through GetRaceResult or summed into a score through
 * an objective. SaveData and LoadData write and read them in the same field order.
 */
using System.IO;
using Engine;
using Engine.Games.Racing;

namespace OffRoad {
  public class CProfileData : CCommonProfileData {
    /// <summary>
    /// A position of 0 means no result has been recorded yet.
    /// </summary>
    private struct TArcadeRaceResult {
      public byte mPositionEasy, mPositionMedium, mPositionHard;
    }

    private TArcadeRaceResult[] mArcadeResults;

    public int ArcadeModeStage { get; set; }
    public int UnlockedTracks { get; set; }

    public CProfileData(string userName) : base(userName) {
      ArcadeModeStage = 0;
      UnlockedTracks = 6;       // Players start with 6 unlocked tracks
    }

    public int RaceCount {
      get { return (mArcadeResults != null) ? mArcadeResults.Length : 0; }
      // A positive count replaces the results with a fresh zeroed array; zero or a negative value
      // leaves the current array as it is.
      set {
        if(value > 0) {
          mArcadeResults = new TArcadeRaceResult[value];
        }
      }
    }

    public void SetRaceResult(int difficultyLevel, int raceIndex, byte driverPosition) {
      if(mArcadeResults != null && raceIndex >= 0 && raceIndex < mArcadeResults.Length) {
        TArcadeRaceResult raceResult = mArcadeResults[raceIndex];
        // MEDIUM and HARD pick their own slot; any other level, EASY included, falls to the easy
        // slot.
        switch(difficultyLevel) {
          case (int)ECareerDifficultyLevel.MEDIUM:
          raceResult.mPositionMedium = GetBestPosition(raceResult.mPositionMedium, driverPosition);
          break;

          case (int)ECareerDifficultyLevel.HARD:
          raceResult.mPositionHard = GetBestPosition(raceResult.mPositionHard, driverPosition);
          break;

          default:
          raceResult.mPositionEasy = GetBestPosition(raceResult.mPositionEasy, driverPosition);
          break;
        }
        // TArcadeRaceResult is a struct, so the edited copy must be stored back or the change is
        // lost.
        mArcadeResults[raceIndex] = raceResult;
      }
    }

    /// <summary>
    /// Keeps the better, lower position and treats 0 as empty: old 3 and new 2 gives 2, old 2 and
    /// new 5 keeps 2, old 0 and new 4 gives 4.
    /// </summary>
    byte GetBestPosition(byte oldPos, byte currentPos) {
      return ((oldPos != 0 && currentPos >= oldPos) ? oldPos : currentPos);
    }

    public byte GetRaceResult(int difficultyLevel, int raceIndex) {
      byte driverPosition = 0;

      if(mArcadeResults != null && raceIndex >= 0 && raceIndex < mArcadeResults.Length) {
        TArcadeRaceResult raceResult = mArcadeResults[raceIndex];
        switch(difficultyLevel) {
          case (int)ECareerDifficultyLevel.MEDIUM:
          driverPosition = raceResult.mPositionMedium;
          break;

          case (int)ECareerDifficultyLevel.HARD:
          driverPosition = raceResult.mPositionHard;
          break;

          default:
          driverPosition = raceResult.mPositionEasy;
          break;
        }
      }

      return driverPosition;
    }

    /// <summary>
    /// The stage, the unlocked count and the race count are written as 4-byte integers, followed by
    /// three bytes per race, so ten races take 12 + 30 = 42 bytes. A missing array is written as a
    /// count of 0.
    /// </summary>
    protected override void SaveData(BinaryWriter writer) {
      if(writer != null) {
        writer.Write(ArcadeModeStage);
        writer.Write(UnlockedTracks);

        if(mArcadeResults != null) {
          int count = mArcadeResults.Length;
          writer.Write(count);
          
          for(int index = 0; index < count; ++index) {
            writer.Write(mArcadeResults[index].mPositionEasy);
            writer.Write(mArcadeResults[index].mPositionMedium);
            writer.Write(mArcadeResults[index].mPositionHard);
          }
        }
        else {
          writer.Write(0);
        }
      }
    }

    protected override void LoadData(BinaryReader reader) {
      if(reader != null) {
        ArcadeModeStage = reader.ReadInt32();
        UnlockedTracks = reader.ReadInt32();

        int count = reader.ReadInt32();
        RaceCount = count;

        for(int index = 0; index < count; ++index) {
          mArcadeResults[index].mPositionEasy = reader.ReadByte();
          mArcadeResults[index].mPositionMedium = reader.ReadByte();
          mArcadeResults[index].mPositionHard = reader.ReadByte();
        }
      }
    }

    public int ComputeArcadeScore(CObjective objective) {
      int score = 0;

      if(mArcadeResults != null && objective != null) {
        int scoreCount = mArcadeResults.Length;
        
        for(int index = 0; index < scoreCount; ++index) {
          score += objective.GetScore((int)ECareerDifficultyLevel.EASY, mArcadeResults[index].mPositionEasy);
          score += objective.GetScore((int)ECareerDifficultyLevel.MEDIUM, mArcadeResults[index].mPositionMedium);
          score += objective.GetScore((int)ECareerDifficultyLevel.HARD, mArcadeResults[index].mPositionHard);
        }
      }

      return score;
    }
  }
}
