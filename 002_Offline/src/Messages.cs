using Engine.Online;

namespace OffRoad {
  public enum MessageChannel {
    SETUP_SCREENS = 1
  }

  public enum MessageId {
    /// <summary>
    /// These ids tell the message kinds apart between peers, so every peer must use the same
    /// values.
    /// </summary>
    START_RACE = 100,
    RACE_SETUP = 101,
    VEHICLE_SETUP = 102
  }

  // The host's race setup: the values of the four spinners of the online race setup menu.
  public class CRaceSetupMessage : CMessage {
    public CRaceSetupMessage() : base((int)MessageId.RACE_SETUP, true, true, false) {
    }

    public int TrackSpinnerValue { get; set; }
    public int ReverseSpinnerValue { get; set; }
    public int LapsSpinnerValue { get; set; }
    public int CollisionsSpinnerValue { get; set; }
  }

  // A player's vehicle setup, for the other players' remote driver properties.
  public class CVehicleSetupMessage : CMessage {
    public CVehicleSetupMessage() : base((int)MessageId.VEHICLE_SETUP, true, true, false) {
    }

    public int PlayerId { get; set; }
    public string AvatarDescription { get; set; }
    public int VehicleModelIndex { get; set; }
    public int VehicleTextureIndex { get; set; }
  }
}
