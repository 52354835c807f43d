/*
 * Two-player vehicle setup screen. The constructor places each player's camera and preview vehicle
 * and names the meshes the base menu uses. Open and close register and clear the spinner callbacks
 * for both players' color, autobrake, steering and vibration choices.
 */
using Engine;
using Engine.Gui;
using Engine.Input;
using Engine.Physics;
using Engine.Audio;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
//-------------------------------------------------------------------------------------------------

public class CTwoPlayerVehicleSetupScreen : CTwoPlayerVehicleSetupMenu
{

public CTwoPlayerVehicleSetupScreen(CLayerParams param) 
    : base(param)
{
    Camera1Name = "VehicleSetup1";
    Camera2Name = "VehicleSetup2";
    Camera1Position = new TVector3(0, 0, 0); // relative to chassis model space
    Camera2Position = new TVector3(0, 0, 0); // relative to chassis model space
    Camera1Rotation = new TAngle3(0, 0, 0);
    // Camera 2 is turned 180 on the first angle component, so it faces opposite to camera 1.
    Camera2Rotation = new TAngle3(180, 0, 0);
    // The vehicles sit 5 units ahead of and behind their cameras. Their second angle components of
    // -18 and 18 mirror each other.
    Vehicle1Position = new TVector3(0, 0, 5); // relative to driver controlled camera
    Vehicle2Position = new TVector3(0, 0, -5); // relative to driver controlled camera
    Vehicle1Rotation = new TAngle3(0, -18, 0);
    Vehicle2Rotation = new TAngle3(0, 18, 0);
    VehicleRotationRate = 20;
    ChassisMeshName = "mesh_chassis";
    FrontLeftWheelMeshName = "mesh_wheel_FL";
    FrontRightWheelMeshName = "mesh_wheel_FR";
    RearLeftWheelMeshName = "mesh_wheel_RL";
    RearRightWheelMeshName = "mesh_wheel_RR";
}

protected override void OnOpen(object param)
{
    // Player 1's spinners use plain names and player 2's use the same names ending in 2. All are
    // registered before base.OnOpen.
    RegisterSpinnerCallback("Color", OnColorSelectionPlayer1);
    RegisterSpinnerCallback("Autobrakes", OnAutobrakesSelectionPlayer1);
    RegisterSpinnerCallback("Steering", OnSteeringSelectionPlayer1);
    RegisterSpinnerCallback("Vibration", OnVibrationSelectionPlayer1);

    RegisterSpinnerCallback("Color2", OnColorSelectionPlayer2);
    RegisterSpinnerCallback("Autobrakes2", OnAutobrakesSelectionPlayer2);
    RegisterSpinnerCallback("Steering2", OnSteeringSelectionPlayer2);
    RegisterSpinnerCallback("Vibration2", OnVibrationSelectionPlayer2);
    
    base.OnOpen(param);
}

protected override void OnClose(bool closingAllLayers)
{
    // Each callback registered in OnOpen is cleared here, before the base close.
    RegisterSpinnerCallback("Color", null);
    RegisterSpinnerCallback("Autobrakes", null);
    RegisterSpinnerCallback("Steering", null);
    RegisterSpinnerCallback("Vibration", null);

    RegisterSpinnerCallback("Color2", null);
    RegisterSpinnerCallback("Autobrakes2", null);
    RegisterSpinnerCallback("Steering2", null);
    RegisterSpinnerCallback("Vibration2", null);

    base.OnClose(closingAllLayers);
}

public override void Update(TTime elapsed)
{
    base.Update(elapsed);
}
 
}
}
