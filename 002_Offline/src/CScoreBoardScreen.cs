/*
 * Supplies layout and input mapping for the base score board. The constructor sets the scroll
 * delay and column formats. Accept moves to the next board, X to the previous one, and Y switches
 * between local and global scores. The overrides show or hide the scroll arrows and titles.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Gui;
using Engine.Input;
using Engine.Audio;
using Engine.Graphics;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
public class CScoreBoardScreen : CScoreBoardLayer
{

public CScoreBoardScreen(CLayerParams param)
    : base(param)
{
    ScrollingDelay = new TTime(70);
    // Score rows put the rank right-aligned in 3, the name left-aligned in 16 and the score
    // right-aligned in 9. Time rows leave the third column unpadded.
    ScoreDisplayFormat = "{0,3}  {1,-16}  {2,9}";
    TimeDisplayFormat = "{0,3}  {1,-16}  {2}";
    ScoreBoardDescriptionLabel = "Description";
}

protected override void OnOpen(object param)
{
    base.OnOpen(param);
}

protected override void OnClose(bool closingAllLayers)
{
    base.OnClose(closingAllLayers);
    // Forces a garbage collection once the base layer has finished closing.
    System.GC.Collect();
}

public override void Update(TTime elapsed)
{
    base.Update(elapsed);
}

protected override void OnAccept(TAction action, EControllerId controllerId)
{
    // The base handler runs before the board changes.
    base.OnAccept(action, controllerId);
    ShowNextScoreBoard();
}

protected override void OnXButtonPressed(TAction action, EControllerId controllerId)
{
    base.OnXButtonPressed(action, controllerId);
    ShowPreviousScoreBoard();
}

protected override void OnYButtonPressed(TAction action, EControllerId controllerId)
{
    base.OnYButtonPressed(action, controllerId);
    ToggleLocalGlobal();
}

protected override void ShowUpArrow(bool show)
{
    HideWindow("UpArrow", false == show);
}

protected override void ShowDownArrow(bool show)
{
    HideWindow("DownArrow", false == show);
}

protected override void UpdateTitle(bool showingGlobal)
{
    // Titles and toggle hints are exclusive. Showing global reveals GlobalTitle and ToggleLocal
    // and hides LocalTitle and ToggleGlobal; local does the opposite.
    HideWindow("GlobalTitle", false == showingGlobal);
    HideWindow("LocalTitle", showingGlobal);
    HideWindow("ToggleLocal", false == showingGlobal);
    HideWindow("ToggleGlobal", showingGlobal);
}

}
}
