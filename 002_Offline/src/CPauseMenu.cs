/*
 * Pauses the game mode passed as the open parameter for as long as the menu is open, and unpauses
 * it on close. It wires the Restart and Quit buttons to that mode. Restart is disabled for online
 * clients.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Engine.Gui;
using Engine.Input;
using Engine.Audio;
using Engine.Physics;
using Engine.Graphics;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
public class CPauseMenu : CMenu
{
    private IGameMode mGameMode;

public CPauseMenu(CLayerParams param)
    : base(param)
{
    mGameMode = null;
}

protected override void OnOpen(object param)
{
    mGameMode = param as IGameMode;

    if (null != mGameMode)
    {
        mGameMode.PauseRace(true);
    }

    RegisterButtonCallback("Restart", OnRestart);
    RegisterButtonCallback("Quit", OnQuit);

    // Examples: with no game mode or an offline race the value is true; in an online race it is
    // true only on the host.
    bool hostControls = (null == mGameMode || false == mGameMode.IsOnlineRace || mGameMode.IsOnlineHost);
    EnableButton("Restart", hostControls);

    base.OnOpen(null);
}

protected override void OnClose(bool closingAllLayers)
{
    // Callbacks are cleared so the buttons stop calling into this menu once it closes.
    RegisterButtonCallback("Restart", null);
    RegisterButtonCallback("Quit", null);

    if (null != mGameMode)
    {
        mGameMode.PauseRace(false);
    }

    mGameMode = null;
    base.OnClose(closingAllLayers);
}

private void OnRestart()
{
    if (null != mGameMode)
    {
        mGameMode.RestartRace();
    }

    CloseThisLayer();
}

private void OnQuit()
{
    if (null != mGameMode)
    {
        // The race is unpaused before QuitRace. Closing the layer afterwards calls
        // PauseRace(false) a second time through OnClose.
        mGameMode.PauseRace(false);
        mGameMode.QuitRace(false);
    }

    CloseThisLayer();
}

}
}
