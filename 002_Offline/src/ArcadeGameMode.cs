using Engine;
using Engine.Games;
using Engine.Games.API;
using Engine.Games.Racing;
using Engine.Graphics.API;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;

namespace OffRoad
{
   /// <summary>
   /// Class to implement Arcade game mode.
   /// </summary>
   internal class CArcadeGameMode : CGameMode
   {
      /// <summary>
      /// The number of races the player may pick, at least 1; race indices below it are unlocked.
      /// </summary>
      private int mUnlockedRaces;

      /// <summary>
      /// Default constructor.
      /// </summary>
      public CArcadeGameMode( CLayerParams param ) : base( param )
      {
         mUnlockedRaces = 1;
      }

      public override int UnlockedRaceCount
      {
         get { return mUnlockedRaces; }
      }

      protected override IFreeCamera FreeCamera
      {
         get { return CameraManager.GetCamera<IFreeCamera>( "Free" ); }
      }

      private CProfileData GetProfileData()
      {
         return ControllerManager.GetProfileData<CProfileData>( EControllerId.ePlayer1 );
      }

      protected override void OnOpen( object param )
      {
         // Chain to parent class.
         base.OnOpen( param );

         // Get profile data and get latest arcade mode stage.
         CProfileData data = GetProfileData();
         if ( data != null )
         {
            // The stage is the index of the furthest race reached, so stage 2 unlocks 3 races.
            mUnlockedRaces = data.ArcadeModeStage + 1;

            // Get race count from profile if not set.
            if( data.RaceCount == 0 )
            {
               // A race count of zero in the profile is taken as unset and filled in from this
               // mode.
               data.RaceCount = RaceCount;
            }
         }

         // Set current race index and open race layer.
         SelectRace( UnlockedRaceCount - 1 );
         // Opened after SelectRace, so the setup menu shows the furthest unlocked race, index
         // UnlockedRaceCount - 1.
         LayerManager.OpenLayer( "ArcadeRaceSetupMenu", this );
      }

      protected override void OnClose( bool closingAllLayers )
      {
         // Chain to parent class.
         base.OnClose( closingAllLayers );

         // Open single player main menu.
         if ( !closingAllLayers )
         {
            // Skipped while all layers close, so nothing is reopened then.
            LayerManager.OpenLayer( "SinglePlayerMenu", null );
         }
      }

      public override void Update( TTime elapsed )
      {
         // Chain to parent class.
         base.Update( elapsed );
      }  

      /// <summary>
      /// Checks race results and advances race, if appropriate.
      /// </summary>
      public override void QuitRace( bool closingAllLayers )
      {
         // Get race result and driver position.
         bool raceFinished = RaceFinished;
         // Read before base.QuitRace, so the values come from the race that just ended.
         int driverPosition = GetFirstLocalDriverPosition();

         // Chain to parent class.
         base.QuitRace( closingAllLayers );

         // Check race result.
         if ( raceFinished )
         {
            // Check driver position.
            bool objectiveAchieved = ObjectiveAchieved( driverPosition );
            if ( objectiveAchieved )
            {
               // False after the last race is won, which shows the completion dialog instead of
               // the next-objective one.
               bool raceLayerIsNeeded = AdvanceToNextRace( driverPosition );
               if ( !closingAllLayers )
               {
                  LayerManager.OpenLayer( raceLayerIsNeeded ? "ObjectiveAchievedDialog" : "ArcadeModeCompletedDialog", null );
               }
            }
            else
            {
               if ( !closingAllLayers )
               {
                  LayerManager.OpenLayer( "ObjectiveFailedDialog", null );
               }
            }
         }

         // Open race setup layer again.
         if ( !closingAllLayers )
         {
            LayerManager.OpenLayer( "ArcadeRaceSetupMenu", this );
         }
      }

      /// <summary>
      /// Saves the result, then moves on if a race remains, unlocking that race and its track.
      /// Returns whether a next race exists.
      /// </summary>
      private bool AdvanceToNextRace( int driverPosition )
      {
         // Save race result.
         CProfileData data = GetProfileData();
         if ( data != null )
         {
            // Save race result to profile.
            data.SetRaceResult( CurrentRaceParams.Difficulty, CurrentRaceIndex, ( byte )driverPosition );

            // Update score system.
            UpdateScoreBoards();
         }

         // Check if it is time to move to next race.
         bool raceLayerIsNeeded = CurrentRaceIndex < RaceCount - 1;
         // With 5 races, winning index 3 moves on to index 4, while winning index 4 ends the mode.
         if ( raceLayerIsNeeded )
         {
            // Move to next race.
            MoveToNextRace();

            // Check if player unlocked new race.
            if ( CurrentRaceIndex >= mUnlockedRaces )
            {
               // Unlock new race & new track, if necessary.
               mUnlockedRaces = CurrentRaceIndex + 1;
               // UnlockedTracks is a count, so track index 2 needs at least 3. Max keeps a higher
               // count, and an unknown track (-1) changes nothing.
               int trackIndex = CDatabase.Singleton.GetTrackIndex( CurrentRaceParams.TrackName );

               // Save profile.
               if ( data != null )
               {
                  // Save new arcade mode stage.
                  data.ArcadeModeStage = CurrentRaceIndex;

                  // Save unlocked tracks.
                  data.UnlockedTracks = CMath.Max( data.UnlockedTracks, trackIndex + 1 );
               }
            }
         }

         // Save profile.
         if ( data != null )
         {
            // Saved once, after both the result and any unlock are set.
            data.Save();
         }

         // Return status.
         return raceLayerIsNeeded;
      }

      /// <summary>
      /// Achieved only when both positions are positive and the finish is at or ahead of the
      /// required place. With 3 required, finishing 2nd passes and 4th fails; a missing objective
      /// fails.
      /// </summary>
      private bool ObjectiveAchieved( int position )
      {
         bool result = false;

         // Get objective.
         CObjective objective = CDatabase.Singleton.GetObjective( CurrentRaceParams.Objective );
         if ( objective != null )
         {
            // Get minimal position for objective.
            int minimalPosition = objective.GetPosition( CurrentRaceParams.Difficulty );

            // Check if objective is achieved.
            result = position > 0 && minimalPosition > 0 && position <= minimalPosition;
         }

         // Return result.
         return result;
      }

      private void UpdateScoreBoards()
      {
         // Get profile data and game objective.
         CProfileData profile = GetProfileData();
         CObjective objective = CDatabase.Singleton.GetObjective( CurrentRaceParams.Objective );
         IController controller = ControllerManager.GetActiveController( EControllerId.ePlayer1 );

         // Check if objects exist.
         if ( ( profile != null ) && ( objective != null ) && ( controller != null ) )
         {
            // Compute score.
            int score = profile.ComputeArcadeScore( objective );

            // Insert score in score boards.
            ScoreBoardManager.InsertGlobalScore( 3,
               0, controller.ProfileName, score );
            ScoreBoardManager.InsertLocalScore( 3,
               0, controller.ProfileName, score );
         }
      }
   }
}
