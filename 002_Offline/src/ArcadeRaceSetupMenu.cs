using Engine;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Games.Racing;
using System.Text;

namespace OffRoad
{
   /// <summary>
   /// Class to implement race setup dialog.
   /// </summary>
   public class CArcadeRaceSetupMenu : CMenu
   {
      /// <summary>
      /// Null before OnOpen and after OnClose, or when the open parameter is not an IGameMode.
      /// </summary>
      private IGameMode mGameMode;

      // Info labels.
      private CLabel mRaceNumberLabel;
      private CLabel mObjectiveDescription;
      private CLabel mRewardDescription;
      private CLabel mBestResultDescription;

      /// <summary>
      /// Default constructor.
      /// </summary>
      public CArcadeRaceSetupMenu( CLayerParams param )
         : base( param )
      {
         mGameMode = null;
      }

      private CProfileData GetProfileData()
      {
         return ControllerManager.GetProfileData<CProfileData>( EControllerId.ePlayer1 );
      }

      /// <summary>
      /// Called when the layer is opened. This is where the user should do all initialization of
      /// the layer (create and populate the layer's windows.)
      /// </summary>
      /// <param name="param">Optional user-defined parameter.</param>
      protected override void OnOpen( object param )
      {
         // Register button callbacks.
         RegisterButtonCallback( "StartRace", OnStartRace );
         RegisterButtonCallback( "VehicleSetup", OnVehicleSetup );
         RegisterSpinnerCallback( "Difficulty", OnDifficultySelection );
         RegisterButtonCallback( "PreviousRace", OnPreviousRace );
         RegisterButtonCallback( "NextRace", OnNextRace );

         // Initialize info labels.
         mRaceNumberLabel = GetWindow( "RaceNumber" ) as CLabel;
         mObjectiveDescription = GetWindow( "ObjectiveDescription" ) as CLabel;
         mRewardDescription = GetWindow( "RewardDescription" ) as CLabel;
         mBestResultDescription = GetWindow( "BestResultDescription" ) as CLabel;

         // Save game mode.
         mGameMode = param as IGameMode;

         // Initialize buttons to not enabled.
         EnableButton( "Track", false );
         // Track and lap count follow from the race, so their spinners are shown but not editable.
         EnableButton( "Laps", false );

         // Update lap and track setup.
         UpdateLapCount();
         // These read mGameMode, so they must run after it is set above.
         UpdateTrackSpinner();
         UpdateMinimap();
         UpdateButtonStates();

         // Update info panel.
         UpdateInfoPanel();

         // Call base class.
         base.OnOpen( null );
      }

      protected override void OnClose( bool closingAllLayers )
      {
         // Unregister button callbacks.
         RegisterButtonCallback( "StartRace", null );
         // Callbacks are cleared so that a closed menu's handlers are no longer called.
         RegisterButtonCallback( "VehicleSetup", null );
         RegisterSpinnerCallback( "Difficulty", null );
         RegisterButtonCallback( "PreviousRace", null );
         RegisterButtonCallback( "NextRace", null );
          
         // Clear labels.
         mRaceNumberLabel = null;
         mObjectiveDescription = null;
         mRewardDescription = null;
         mBestResultDescription = null;

         // Clear game mode.
         mGameMode = null;

         // Chain to parent.
         base.OnClose( closingAllLayers );
      }

      /// <summary>
      /// Called when the player presses the cancel button. This callback cannot be unregistered.
      /// </summary>
      protected override void OnCancel(TAction action, EControllerId controllerId)
      {
         // The base handler runs first, then the game mode is told of the cancel before the layer
         // closes.
         base.OnCancel(action, controllerId);

         // Call back to game mode.
         if ( mGameMode != null )
         {
            mGameMode.OnCancelRaceSetup();
         }

         // Close layer.
         CloseThisLayer();
      }

      /// <summary>
      /// Callback for start button. Starts the race and closes the menu.
      /// </summary>
      private void OnStartRace()
      {
         if ( mGameMode != null )
         {
            mGameMode.StartRace();
         }

         // Close layer.
         CloseThisLayer();
      }

      /// <summary>
      /// Open the vehicle setup screen.
      /// </summary>
      private void OnVehicleSetup()
      {
         if ( mGameMode != null )
         {
            LayerManager.OpenLayer( "VehicleSetupScreen", null );
         }
      }

      /// <summary>
      /// Difficulty spinner values have changed.
      /// </summary>
      private void OnDifficultySelection( CSpinner spinner, int spinnerValue )
      {     
         // Set new difficulty.
         if ( mGameMode != null )
         {
            // Difficulty decides the laps, the objective text and the best result shown, so all
            // three are refreshed below.
            mGameMode.CurrentRaceParams.Difficulty = spinnerValue;
         }

         // Update lap count.
         UpdateLapCount();

         // Update track count.
         UpdateTrackSpinner();

         // Update info panel.
         UpdateInfoPanel();
      }

      /// <summary>
      /// Callback for "PreviousRace" button.
      /// </summary>
      private void OnPreviousRace()
      {
         // Difficulty is read before the move and set again after it, so the player's choice
         // carries over to the other race.
         if ( ButtonIsEnabled( "PreviousRace" ) && ( mGameMode != null ) && ( mGameMode.CurrentRaceIndex > 0 ) )
         {
            // Save difficulty.
            int difficulty = mGameMode.CurrentRaceParams.Difficulty;

            // Move to previous race.
            mGameMode.MoveToPreviousRace();

            // Restore difficulty.
            mGameMode.CurrentRaceParams.Difficulty = difficulty;

            // Update lap and track setup.
            UpdateLapCount();
            UpdateTrackSpinner();
            UpdateMinimap();
            UpdateButtonStates();

            // Update info panel.
            UpdateInfoPanel();
         }
      }

      /// <summary>
      /// Callback for "NextRace" button.
      /// </summary>
      private void OnNextRace()
      {
         // Only unlocked races are reachable: with 3 unlocked, that is indices 0 to 2.
         if ( ButtonIsEnabled( "NextRace" ) && ( mGameMode != null ) && ( mGameMode.CurrentRaceIndex < ( mGameMode.UnlockedRaceCount - 1 ) ) )
         {
            // Save difficulty.
            int difficulty = mGameMode.CurrentRaceParams.Difficulty;

            // Move to next race.
            mGameMode.MoveToNextRace();

            // Restore difficulty.
            mGameMode.CurrentRaceParams.Difficulty = difficulty;

            // Update lap and track setup.
            UpdateLapCount();
            UpdateTrackSpinner();
            UpdateMinimap();
            UpdateButtonStates();

            // Update info panel.
            UpdateInfoPanel();
         }
      }

      /// <summary>
      /// Update minimap.
      /// </summary>
      private void UpdateMinimap()
      {
         // Get track parameters.
         CTrackParams trackParams = CDatabase.Singleton.GetTrackParams( mGameMode.CurrentRaceParams.TrackName );
         // An unknown track name leaves the previous minimap image in place.
         if ( trackParams != null )
         {
            // Get minimap window.
            CWindow window = GetWindow( "Minimap" );
            if ( window != null )
            {
               // Set minimap image.
               window.TextureName = trackParams.MiniMap;
            }
         }
      }

      /// <summary>
      /// Update previous/next race buttons.
      /// </summary>
      private void UpdateButtonStates()
      {
         if ( mGameMode != null )
         {
            // Enable/disable buttons.
            EnableButton( "PreviousRace", mGameMode.CurrentRaceIndex > 0 );
            // Next is enabled only below the last unlocked race, the same test OnNextRace makes.
            EnableButton( "NextRace", mGameMode.CurrentRaceIndex < ( mGameMode.UnlockedRaceCount - 1 ) );
         }
      }

      /// <summary>
      /// Update info panel.
      /// </summary>
      private void UpdateInfoPanel()
      {
         if ( mGameMode != null )
         {
            // Update race number.
            if ( mRaceNumberLabel != null )
            {
               // Complete string.
               int digitCount = 5;
               // The label's buffer is rewritten in place from position 5, keeping its first five
               // characters. Race index 2 of 12 writes "3/12" there, and the rest is padded with
               // spaces.
               StringBuilder buf = mRaceNumberLabel.Text;
               CStringHelper.CopyNumberDigitsLeftAlign( mGameMode.CurrentRaceIndex + 1, buf, ref digitCount );
               // The slash is written only if the buffer has room for it.
               if ( digitCount < buf.Length )
                  buf[ digitCount++ ] = '/';
               CStringHelper.CopyNumberDigitsLeftAlign( mGameMode.RaceCount, buf, ref digitCount );
               CStringHelper.FillString( ' ', buf, digitCount );
            }

            // Get current objective.
            if ( mObjectiveDescription != null )
            {
               CObjective objective = CDatabase.Singleton.GetObjective( mGameMode.CurrentRaceParams.Objective );
               if ( objective != null )
               {
                  // Update objective text.
                  string text = objective.GetDescription( mGameMode.CurrentRaceParams.Difficulty );
                  mObjectiveDescription.Text = new StringBuilder( text );

                  // Update reward text.
                  if ( mRewardDescription != null )
                  {
                     text = objective.GetRewardDescription( mGameMode.CurrentRaceParams.Difficulty );
                     mRewardDescription.Text = new StringBuilder( text );
                  }
               }
            }

            // Update best result so far.
            if ( mBestResultDescription != null )
            {
               // Shown when there is no profile or no recorded place.
               string bestResult = "(none yet)";
               CProfileData profile = GetProfileData();
               if ( profile != null )
               {
                  byte position = profile.GetRaceResult( mGameMode.CurrentRaceParams.Difficulty, mGameMode.CurrentRaceIndex );
                  bestResult = GetRaceResultDescription( position );
               }
               mBestResultDescription.Text = new StringBuilder( bestResult );
            }
         }
      }

      /// <summary>
      /// Only places 1 to 4 have a text; 0 and anything above 4 read as no result.
      /// </summary>
      private string GetRaceResultDescription( byte result )
      {
         switch ( result )
         {
            case 1:
               return "1st place";
            case 2:
               return "2nd place";
            case 3:
               return "3rd place";
            case 4:
               return "4th place";
            default:
               return "(none yet)";
         }
      }

      private void UpdateLapCount()
      {
         if ( mGameMode != null )
         {
            CObjective objective = CDatabase.Singleton.GetObjective( mGameMode.CurrentRaceParams.Objective );
            if ( objective != null )
            {
               // The lap count comes from the objective at this difficulty, not from the player.
               mGameMode.CurrentRaceParams.LapCount = objective.GetLaps( mGameMode.CurrentRaceParams.Difficulty );
               // The spinner is zero-based, so 3 laps show as value 2.
               SetSpinnerValue( "Laps", mGameMode.CurrentRaceParams.LapCount - 1 );
            }
         }
      }

      private void UpdateTrackSpinner()
      {
         int index = CDatabase.Singleton.GetTrackIndex( mGameMode.CurrentRaceParams.TrackName );
         // A track not in the database leaves the spinner unchanged.
         if ( index >= 0 )
         {
            // Valid track.
            SetSpinnerValue( "Track", index );
         }
      }
   }
}
