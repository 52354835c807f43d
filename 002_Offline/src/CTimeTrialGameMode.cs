/*
 * Time-trial mode. It flags itself as a time trial and opens the race setup menu, with itself as
 * the parameter, both on open and after each quit. An ordinary close returns to the single-player
 * menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Online;
using Engine.Audio;
using Engine.Physics;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Games;
using Engine.Games.Racing;


namespace OffRoad
{
class CTimeTrialGameMode : CGameMode
{

public CTimeTrialGameMode(CLayerParams param)
    : base(param)
{
    IsTimeTrial = true;
}

protected override IFreeCamera FreeCamera
{
    get
    {
        return CameraManager.GetCamera<IFreeCamera>("Free");
    }
}

protected override void OnOpen(object param)
{
    base.OnOpen(param);
    LayerManager.OpenLayer("RaceSetupMenu", this);
}

protected override void OnClose(bool closingAllLayers)
{
    base.OnClose(closingAllLayers);

    if(false == closingAllLayers)
    {
        LayerManager.OpenLayer("SinglePlayerMenu", null); // open menu screen
    }
}

public override void Update(TTime elapsed)
{
    base.Update(elapsed);
}
    
public override void QuitRace(bool closingAllLayers)
{
    // closingAllLayers is passed to the base, and the setup menu reopens only when it is false.
    base.QuitRace(closingAllLayers);

    if(false == closingAllLayers)
    {
        LayerManager.OpenLayer("RaceSetupMenu", this);
    }
}

}
}
