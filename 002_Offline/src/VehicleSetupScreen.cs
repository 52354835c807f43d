/*
 * Specializes the vehicle setup menu for this game's truck. The constructor gives the base a named
 * camera with a fixed offset and angle, a display rotation rate, and the chassis and four wheel
 * mesh names. The Color, Autobrakes, Steering and Vibration spinners are hooked up when the screen
 * opens and unhooked when it closes, both before handing on to the base.
 */
using Engine;
using Engine.Games.Racing;
using Engine.Gui;

namespace OffRoad {
  public class CVehicleSetupScreen : CVehicleSetupMenu {
    public CVehicleSetupScreen(CLayerParams param) : base(param) {
      CameraName = "VehicleSetup";
      CameraPosition = new TVector3(0f, 1.7f, -7.5f);
      CameraRotation = new TAngle3(0f, 19f, 0f);
      
      VehicleRotationRate = 20f;
      ChassisMeshName = "mesh_chassis";
      FrontLeftWheelMeshName = "mesh_wheel_FL";
      FrontRightWheelMeshName = "mesh_wheel_FR";
      RearLeftWheelMeshName = "mesh_wheel_RL";
      RearRightWheelMeshName = "mesh_wheel_RR";
    }
    
    protected override void OnOpen(object param) {
      RegisterSpinnerCallback("Color", OnColorSelection);
      RegisterSpinnerCallback("Autobrakes", OnAutobrakesSelection);
      RegisterSpinnerCallback("Steering", OnSteeringSelection);
      RegisterSpinnerCallback("Vibration", OnVibrationSelection);
      base.OnOpen(param);
    }

    protected override void OnClose(bool closingAllLayers) {
      RegisterSpinnerCallback("Color", null);
      RegisterSpinnerCallback("Autobrakes", null);
      RegisterSpinnerCallback("Steering", null);
      RegisterSpinnerCallback("Vibration", null);
      base.OnClose(closingAllLayers);
    }

    public override void Update(Engine.TTime elapsed) {
      base.Update(elapsed);
    }
  }
}
