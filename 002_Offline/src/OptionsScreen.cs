/*
 * Hooks four option spinners to change handlers while this screen is open and unhooks them on
 * close. Callbacks are registered before the parent's open step and cleared before its close step.
 */
using Engine.Gui;
using Engine.Games.Racing;

namespace OffRoad
{
   /// <summary>
   /// Limited options menu.
   /// </summary>
   public class COptionsScreen : COptionsMenu
   {
      public COptionsScreen( CLayerParams param ) : base( param )
      {         
      }

      protected override void OnOpen( object param )
      {
         // Register spinner callbacks.
         RegisterSpinnerCallback( "MusicVolume", OnMusicVolumeChanged );
         RegisterSpinnerCallback( "SoundVolume", OnSoundVolumeChanged );
         RegisterSpinnerCallback( "VoiceVolume", OnVoiceVolumeChanged );
         RegisterSpinnerCallback( "SpeedDisplay", OnSpeedDisplayChanged );

         // Chain to parent class.
         base.OnOpen( param );
      }     

      /// <summary>
      /// Passing null clears each handler set in OnOpen, so the spinner names here must match that
      /// list.
      /// </summary>
      protected override void OnClose( bool closingAllLayers )
      {
         // Unregister callbacks.
         RegisterSpinnerCallback( "MusicVolume", null );
         RegisterSpinnerCallback( "SoundVolume", null );
         RegisterSpinnerCallback( "VoiceVolume", null );
         RegisterSpinnerCallback( "SpeedDisplay", null );

         // Chain to parent class.
         base.OnClose( closingAllLayers );        
      }
   }
}
