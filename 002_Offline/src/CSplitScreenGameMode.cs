/*
 * Two-player split-screen race mode. While open it allows several cameras and turns off full frame
 * rate, and closing restores both. Closing also disables the second active controller and returns
 * to the multiplayer menu unless every layer is closing. Quitting a race reopens the race setup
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
using Engine.Input.API;
using Engine.Online;
using Engine.Audio;
using Engine.Physics;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
public class CSplitScreenGameMode : CGameMode
{

public CSplitScreenGameMode(CLayerParams param)
    : base(param)
{
    IsSplitScreen = true;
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
    CameraManager.AllowMultipleCameras = true;
    Device.FullFrameRate = false;
}

protected override void OnClose(bool closingAllLayers)
{
    base.OnClose(closingAllLayers);

    // Index 1 is the second active controller. The count check means only the first controller is
    // never disabled here.
    if (ControllerManager.ActiveControllersCount > 1)
    {
        IController secondController = ControllerManager.GetActiveController(1);
        if (null != secondController)
        {
            ControllerManager.EnableController(secondController.Id, false);
        }
    }

    if(false == closingAllLayers)
    {
        LayerManager.OpenLayer("MultiplayerMenu", null); // open menu screen
    }

    // These are restored last, after the next menu has been opened.
    CameraManager.AllowMultipleCameras = false;
    Device.FullFrameRate = true;
}

public override void Update(TTime elapsed)
{
    base.Update(elapsed);
}
    
public override void QuitRace(bool closingAllLayers)
{
    base.QuitRace(closingAllLayers);

    // Skipped when all layers are closing, so the setup menu does not reopen then.
    if(false == closingAllLayers)
    {
        LayerManager.OpenLayer("RaceSetupMenu", this);
    }
}

}
}
