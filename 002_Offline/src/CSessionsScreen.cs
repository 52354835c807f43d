/*
 * Sets up the base sessions menu for at most four players, one of them local, and gives it the
 * layer names it needs. The online race game mode serves as the session event handler and is the
 * layer opened when a session starts. A version mismatch opens the older- or newer-version dialog.
 */
using Engine;
using Engine.Online;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Games;

namespace OffRoad
{
public class CSessionsScreen : CSessionsMenu
{

public CSessionsScreen(CLayerParams param)
    : base(param)
{
    ScrollingDelay = new TTime(150);
    XboxLiveTitleLabel = "XboxLiveTitle";
    SystemLinkTitleLabel = "SystemLinkTitle";
    StatusLabel = "Status";
    // Session rows: the name is left-aligned in 16, players shown as count/max, then two
    // right-aligned fields of width 4 and 7.
    SessionInfoFormat = "{0,-16}  {1,1}/{2,1}  {3,4}  {4,7}";
    MaxPlayers = 4;
    MaxLocalPlayers = 1;
}

protected override void OnOpen(object param)
{
    base.OnOpen(param);
}

protected override void OnClose(bool closingAllLayers)
{
    base.OnClose(closingAllLayers);
}

public override void Update(TTime elapsed)
{
    base.Update(elapsed);
}

protected override ISessionEventHandler SessionEventHandler
{
    get
    {
        // Null if the layer is missing or is not a COnlineRaceGameMode.
        return LayerManager.GetLayer("OnlineRaceGameMode") as COnlineRaceGameMode;
    }
}

protected override void OpenOnlineGameModeLayer()
{
    LayerManager.OpenLayer("OnlineRaceGameMode", null);
}

protected override void OpenVersionMismatchDialog(bool olderVersion)
{
    LayerManager.OpenLayer(olderVersion ? "OlderVersionDialog" : "NewerVersionDialog", null);
}

protected override void ShowUpArrow(bool show)
{
    HideWindow("UpArrow", false == show);
}

protected override void ShowDownArrow(bool show)
{
    HideWindow("DownArrow", false == show);
}

protected override void ShowButtons(bool show)
{
    // Join and its A-button hint also stay hidden when ShowFocus is false, even while the other
    // buttons are shown.
    HideWindow("Join", false == show || false == ShowFocus);
    HideWindow("Back", false == show);
    HideWindow("Host", false == show);
    HideWindow("Refresh", false == show);
    HideWindow("AButton", false == show || false == ShowFocus);
    HideWindow("BXYButtons", false == show);
}

}
}
