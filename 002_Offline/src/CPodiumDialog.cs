/*
 * When opened with a vehicle's transform, sets up an eight-second fly-by camera shot at the
 * podium. The camera slides from in front of and to the right of the vehicle to the mirrored point
 * on the left. It stays aimed at a point two units above the vehicle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Gui;
using Engine.Input;
using Engine.Audio;
using Engine.Physics;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
public class CPodiumDialog : CDialog
{

public CPodiumDialog(CLayerParams param)
    : base(param)
{
}

protected override void OnOpen(object param)
{
    base.OnOpen(null);

    // Without a parameter the dialog opens with no fly-by set up.
    if (null != param)
    {
        // The parameter must be a boxed Matrix. Any other non-null type throws an
        // InvalidCastException here.
        Matrix matrix = (Matrix)param;
        TVector3 vehiclePosition = new TVector3(matrix.Translation);
        TVector3 vehicleForward = new TVector3(matrix.Forward);
        TVector3 vehicleRight = new TVector3(matrix.Right);

        CameraManager.EnableCamera("FlyBy", true);

        IFlyByCamera flyByCamera = CameraManager.GetCamera<IFlyByCamera>("FlyBy");
        if (null != flyByCamera)
        {
            flyByCamera.Duration = new TTime(8000);
            // Example: a vehicle at (10,0,0) with Forward (0,0,1) and Right (1,0,0) moves the
            // camera from (13,2,5) to (7,2,5), aimed at (10,2,0) throughout.
            flyByCamera.StartPosition = vehiclePosition + new TVector3(0, 2, 0) + vehicleForward * 5 + vehicleRight * 3;
            flyByCamera.EndPosition = vehiclePosition + new TVector3(0, 2, 0) + vehicleForward * 5 - vehicleRight * 3;
            flyByCamera.StartTarget = vehiclePosition + new TVector3(0, 2, 0);
            flyByCamera.EndTarget = vehiclePosition + new TVector3(0, 2, 0);
            flyByCamera.Reset();
        }
    }
}

protected override void OnClose(bool closingAllLayers)
{
    base.OnClose(closingAllLayers);
}

}
}
