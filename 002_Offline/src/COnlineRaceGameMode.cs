/*
 * Runs a networked race and reacts to session events. On open it records whether this machine
 * hosts and shows the online setup menu. Quitting ends the game if this machine is the host, or
 * sends a message to all players if it is a playing client, and then reopens that menu. Session
 * callbacks keep the setup menu's player list and setup messages in step, remove drivers who
 * leave, and post notices to the notification window when it is open. They also quit the race when
 * the game or session ends.
 */
using Microsoft.Xna.Framework.GamerServices;
using Engine;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Online;
using Engine.Online.API;
using Engine.Audio;
using Engine.Physics;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Games;
using Engine.Games.Racing;


namespace OffRoad
{
class COnlineRaceGameMode : CGameMode, ISessionEventHandler
{

public COnlineRaceGameMode(CLayerParams param)
    : base(param)
{
    IsOnlineRace = true;
}

protected override IFreeCamera FreeCamera
{
    get
    {
        return CameraManager.GetCamera<IFreeCamera>("Free");
    }
}

private ISession Session
{
    get
    {
        return SessionManager.Session;
    }
}

/// <summary>
/// Looked up by name on every access. The value is null if the layer is missing or is not a
/// COnlineRaceSetupMenu, so callers check it.
/// </summary>
private COnlineRaceSetupMenu RaceSetupMenu
{
    get
    {
        return LayerManager.GetLayer("OnlineRaceSetupMenu") as COnlineRaceSetupMenu;
    }
}
    
protected override void OnOpen(object param)
{
    base.OnOpen(param);

    ISession session = Session;
    // A missing session counts as not hosting.
    IsOnlineHost = (null != session && session.IsHost);
    LayerManager.OpenLayer(RaceSetupMenu, this);
}

protected override void OnClose(bool closingAllLayers)
{
    base.OnClose(closingAllLayers);

    // When every layer is closing, no menu is opened. The multiplayer menu appears only on an
    // ordinary close.
    if(false == closingAllLayers)
    {
        LayerManager.OpenLayer("MultiplayerMenu", null);
    }
}

public override void Update(TTime elapsed)
{
    base.Update(elapsed);

    // Disqualification of the first local driver opens a dialog and quits the race. Quitting then
    // reopens the setup menu.
    if(FirstLocalDriverDisqualified)
    {
        LayerManager.OpenLayer("DisqualifiedDialog", null);
        QuitRace(false);
    }
}

public override void QuitRace(bool closingAllLayers)
{
    ISession session = Session;
    if (null != session)
    {
        // The host ends the game for everyone. A client only messages the other players while the
        // game is playing, and does nothing when it is not.
        if(session.IsHost)
        {
            session.EndGame();
        }
        else if (session.IsPlaying)
        {
            session.SendMessageToAllPlayers(0, new CMessage(205, true, false, true));
        }
    }

    base.QuitRace(closingAllLayers);

    LayerManager.CloseLayer("OnlineNotificationWindow");

    // When all layers are closing, the setup menu is not reopened.
    if(false == closingAllLayers)
    {
        LayerManager.OpenLayer(RaceSetupMenu, this);
    }
}

#region Implementation of ISessionEventHandler

public void OnPlayerJoinedSession(IPlayer player, ISession session)
{
    if (null != player)
    {
        // Remote players get fresh CRemoteDriverProperties as custom data. Local players keep
        // whatever they already had.
        if(false == player.IsLocal)
        {
            player.CustomData = new CRemoteDriverProperties();
        }

        COnlineRaceSetupMenu setupMenu = RaceSetupMenu;
        if (null != setupMenu)
        {
            setupMenu.RefreshPlayersList();

            if (null != session)
            {
                // Only the host sends the race setup, and only to a remote newcomer. Every join
                // sends a vehicle setup message: it goes to the newcomer if remote, and null is
                // passed for a local player.
                if (session.IsHost && false == player.IsLocal)
                {
                    setupMenu.SendRaceSetupMessage(player);
                }

                setupMenu.SendVehicleSetupMessage(player.IsLocal ? null : player);
            }
        }
        
        CNotificationWindow window = LayerManager.GetLayer("OnlineNotificationWindow") as CNotificationWindow;
        if (null != window && window.IsOpen)
        {
            window.AddNotification(player.Name + " has joined the session", 3000);
        }
    }
}

public void OnPlayerLeftSession(IPlayer player, ISession session)
{
    COnlineRaceSetupMenu setupMenu = RaceSetupMenu;
    if (null != setupMenu)
    {
        setupMenu.RefreshPlayersList();
    }
    
    if (null != player)
    {
        RemoveDriver(player.Name);
    }

    // The notice needs a player, so an event with no player only refreshes the list.
    CNotificationWindow window = LayerManager.GetLayer("OnlineNotificationWindow") as CNotificationWindow;
    if ((null != player) && (null != window) && window.IsOpen)
    {
        window.AddNotification(player.Name + " has left the session", 3000);
    }
}

public void OnGameStarted(ISession session)
{
}

public void OnGameEnded(ISession session)
{
    if (null != session)
    {
        // Local players are marked ready again. A client then quits the race itself; the host does
        // not quit here.
        session.LocalPlayersReady = true;
        if(false == session.IsHost)
        {
            QuitRace(false);
        }
    }
}

public void OnSessionEnded(ISession session)
{
    // The disconnect dialog opens first. The setup menu is notified only if it is open, and the
    // race is quit only if one is active.
    LayerManager.OpenLayer("SessionDisconnectedDialog", null);
    COnlineRaceSetupMenu setupMenu = RaceSetupMenu;
    if((null != setupMenu) && setupMenu.IsOpen)
    {
        setupMenu.OnSessionEnded();
    }

    if(RaceActive)
    {
        QuitRace(false);
    }
}

public void OnSessionUpdate(TTime elapsed)
{
}

public void OnHostChanged(ISession session)
{
    // Acts only when this machine has become host. Losing host status does not clear IsOnlineHost
    // here.
    if (null != session && session.IsHost)
    {
        IsOnlineHost = true;
        COnlineRaceSetupMenu setupMenu = RaceSetupMenu;
        if (null != setupMenu)
        {
            setupMenu.OnHostChanged();
        }

        CNotificationWindow window = LayerManager.GetLayer("OnlineNotificationWindow") as CNotificationWindow;
        if (null != window && window.IsOpen)
        {
            window.AddNotification("You are the new host", 3000);
        }
    }
}

public void OnJoinInvited()
{
}

#endregion

}
}
