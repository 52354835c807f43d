/*
 * Sets the label name prefixes that the base classification display uses to find its ranking,
 * position and name windows. Opening and closing only defer to the base layer.
 */
using Engine.Gui;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
public class CClassificationDisplay : CClassificationDisplayLayer
{

public CClassificationDisplay(CLayerParams param)
    : base(param)
{
    RankingLabelPrefix = "Ranking";
    PositionLabelPrefix = "Position";
    NameLabelPrefix = "Name";
}

protected override void OnOpen(object param)
{
    base.OnOpen(param);
}

protected override void OnClose(bool closingAllLayers)
{
    base.OnClose(closingAllLayers);
}

}
}
