/*
 * Configures the racing HUD layer by giving the base layer the names of its digit labels,
 * target-time panel, speed labels and minimap windows. Each race message the base asks for is then
 * shown or hidden as one named window. Open, close and update pass straight through to the base.
 */
namespace OffRoad {
  public class CDriverDisplay : Engine.Games.Racing.CDriverDisplayLayer {
    public CDriverDisplay(Engine.Gui.CLayerParams param) : base(param) {
      PositionDigitsLabel = "PositionDigits";
      LapDigitsLabel = "LapDigits";
      TimeDigitsLabel = "TimeDigits";
      BestTimeDigitsLabel = "BestDigits";

      TargetTimeDigitsLabel = "TargetTimeDigits";
      TargetTimeLabel = "TargetTime";
      TargetTimeWindow = "TargetTimePanel";

      SpeedDigitsLabel = "SpeedDigits";
      SpeedMPHLabel = "SpeedMPH";
      SpeedKMHLabel = "SpeedKMH";

      NewTargetMessageWindow = "NewTarget";

      MinimapWindow = "Minimap";
      LocalDriverIcon = "MinimapIconBig";
      NonLocalDriverIcon = "MinimapIconSmall";
    }

    protected override void OnOpen(object param) {
      base.OnOpen(param);
    }

    protected override void OnClose(bool closingAllLayers) {
      base.OnClose(closingAllLayers);
    }

    public override void Update(Engine.TTime elapsed) {
      base.Update(elapsed);
    }

    public override void ShowOutOfBoundsMessage(bool show) {
      HideWindow("OutOfBounds", !show);
    }

    public override void ShowRewindingMessage(bool show) {
      HideWindow("Rewinding", !show);
    }

    public override void ShowRewindLimitMessage(bool show) {
      HideWindow("RewindLimit", !show);
    }

    /// <summary>
    /// Alongside the flag, at most one placing banner is shown, the one matching Place. With Place
    /// 2 and show true only Place2 appears; a Place of 5 or more shows none, and show false hides
    /// all four.
    /// </summary>
    public override void ShowCheckeredFlag(bool show) {
      HideWindow("CheckeredFlag", !show);

      HideWindow("Place1", Place != 1 || !show);
      HideWindow("Place2", Place != 2 || !show);
      HideWindow("Place3", Place != 3 || !show);
      HideWindow("Place4", Place != 4 || !show);
    }

    public override void ShowWrongWaySign(bool show) {
      HideWindow("WrongWay", !show);
    }
  }
}
