/*
 * Single-player menu that shows the help panel for whichever of SingleRace, TimeTrial or Arcade
 * has focus. In trial mode the Arcade button is disabled, and focusing it also shows the
 * FullVersion notice.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Engine.Gui;
using Engine.Input;
using Engine.Online;
using Engine.Audio;
using Engine.Physics;
using Engine.Graphics;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
public class CSinglePlayerMenu : CMenu
{

public CSinglePlayerMenu(CLayerParams param)
    : base(param)
{
}

protected override void OnOpen(object param)
{
    RegisterFocusCallback("SingleRace", OnSingleRaceFocus);
    RegisterFocusCallback("TimeTrial", OnTimeTrialFocus);
    RegisterFocusCallback("Arcade", OnArcadeFocus);

    // All panels start hidden. Focus callbacks then reveal and hide them as focus moves.
    HideWindow("SingleRaceHelp", true);
    HideWindow("TimeTrialHelp", true);
    HideWindow("ArcadeHelp", true);
    HideWindow("FullVersion", true);

    EnableButton("Arcade", false == Guide.IsTrialMode);

    base.OnOpen(null);
}

protected override void OnClose(bool closingAllLayers)
{
    // Cleared before the base close so a closed menu no longer reacts to focus changes.
    RegisterFocusCallback("SingleRace", null);
    RegisterFocusCallback("TimeTrial", null);
    RegisterFocusCallback("Arcade", null);
    base.OnClose(closingAllLayers);
}

private void OnSingleRaceFocus(bool gain)
{
    HideWindow("SingleRaceHelp", false == gain);
}

private void OnTimeTrialFocus(bool gain)
{
    HideWindow("TimeTrialHelp", false == gain);
}

private void OnArcadeFocus(bool gain)
{
    HideWindow("ArcadeHelp", false == gain);
    // FullVersion shows only when Arcade has focus and the game is in trial mode.
    HideWindow("FullVersion", false == gain || false == Guide.IsTrialMode);
}

}
}
