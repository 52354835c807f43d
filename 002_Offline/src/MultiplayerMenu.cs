/*
 * Multiplayer menu that routes to the sessions screen for either online play or system link,
 * passing COpenParams that tell that screen which kind to list. Online play needs a controller
 * allowed to play online. Focus callbacks show a help window for whichever button holds focus. In
 * trial mode both network buttons are disabled, and a FullVersion panel appears when either is
 * focused. Score sharing is started each time the menu opens.
 */
using Engine.Games;
using Engine.Gui;
using Engine.Input;

namespace OffRoad {
  public class CMultiplayerMenu : CMenu {
    public CMultiplayerMenu(CLayerParams param) : base(param) {
    }

    protected override void OnOpen(object param) {
      RegisterButtonCallback("XboxLive", OnPlayXboxLive);
      RegisterButtonCallback("SystemLink", OnPlaySystemLink);

      RegisterFocusCallback("Local", OnLocalFocus);
      RegisterFocusCallback("XboxLive", OnXboxLiveFocus);
      RegisterFocusCallback("SystemLink", OnSystemLinkFocus);

      EnableButton("XboxLive", !Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode);
      EnableButton("SystemLink", !Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode);

      // Help and FullVersion panels start hidden; only the focus callbacks reveal them.
      HideWindow("LocalHelp", true);
      HideWindow("XboxLiveHelp", true);
      HideWindow("SystemLinkHelp", true);
      HideWindow("FullVersion", true);

      base.OnOpen(null);
      Engine.Games.API.ScoreBoardManager.StartSharing();
    }

    protected override void OnClose(bool closingAllLayers) {
      RegisterButtonCallback("XboxLive", null);
      RegisterFocusCallback("Local", null);
      RegisterFocusCallback("XboxLive", null);
      RegisterFocusCallback("SystemLink", null);
      base.OnClose(closingAllLayers);
    }

    private void OnPlayXboxLive() {
      IController controller = Engine.Input.API.ControllerManager.GetActiveController(0);

      // Without an active controller in slot 0, or with one that cannot play online, a dialog
      // opens instead and this menu stays open.
      if(controller != null && controller.CanPlayOnline) {
        CloseThisLayer();

        CSessionsMenu.COpenParams param = new CSessionsMenu.COpenParams()
        {
          XboxLive = true, JoinInvitedSession = false
        };

        Engine.Gui.API.LayerManager.OpenLayer("SessionsScreen", param);
      }
      else {
        // Guest accounts can't play online
        Engine.Gui.API.LayerManager.OpenLayer("OnlinePlayNotAllowedDialog", null);
      }
    }

    private void OnPlaySystemLink() {
      CloseThisLayer();

      CSessionsMenu.COpenParams param = new CSessionsMenu.COpenParams()
      {
        XboxLive = false, JoinInvitedSession = false
      };

      Engine.Gui.API.LayerManager.OpenLayer("SessionsScreen", param);
    }

    private void OnLocalFocus(bool gain) {
      HideWindow("LocalHelp", !gain);
    }

    private void OnXboxLiveFocus(bool gain) {
      HideWindow("XboxLiveHelp", !gain);
      // FullVersion stays hidden outside trial mode or once focus leaves; in trial mode it shows
      // while either network button is focused.
      HideWindow("FullVersion", !gain || !Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode);
    }

    private void OnSystemLinkFocus(bool gain) {
      HideWindow("SystemLinkHelp", !gain);
      HideWindow("FullVersion", !gain || !Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode);
    }
  }
}
