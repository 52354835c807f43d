/*
 * Handles an accepted invitation. It closes every open layer, then opens the sessions screen set
 * up for Xbox Live and for joining the invited session.
 */
using Microsoft.Xna.Framework.GamerServices;
using Engine.Input;
using Engine.Online;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
public class CInvitationHandler : IInvitationHandler
{

public CInvitationHandler()
{
}


public void OnInvitationAccepted()
{
    LayerManager.CloseAllLayers();
    CSessionsMenu.COpenParams param = new CSessionsMenu.COpenParams() { XboxLive = true, JoinInvitedSession = true };
    LayerManager.OpenLayer("SessionsScreen", param);
}

}
}
