// Stand-in for the maker's engine online play and multiplayer menus (namespaces Engine.Online,
// Engine.Online.API, Engine.Games). Xbox Live and System Link are services that are not rebuilt:
// sessions live in the stand-in's network inside the process, where each machine in a session is
// a CSession (a test makes a second one to play a remote machine; see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Engine.Gui;
using Engine.Input;
using Engine.Input.API;
using Engine.Online;
using Engine.Online.API;
using Microsoft.Xna.Framework;

namespace Engine.Online {
  public class CMessage {
    internal bool Loopback;

    public CMessage(int code, bool reliable, bool inOrder, bool loopback) {
      Code = code;
      Loopback = loopback;
    }

    public int Code { get; private set; }
  }

  public interface IPlayer {
    int Id { get; }
    string Name { get; }
    bool IsLocal { get; }
    bool IsReady { get; }
    object CustomData { get; set; }
    bool MessagesAvailable { get; }
    CMessage RetrieveMessage();
  }

  public interface ISession {
    bool IsHost { get; }
    bool IsXboxLive { get; }
    bool IsPlaying { get; }
    bool HasEnded { get; }
    bool LocalPlayersReady { set; }
    bool AreAllPlayersReady { get; }
    int AllPlayersCount { get; }
    IPlayer FirstLocalPlayer { get; }
    IPlayer GetPlayerByIndex(int index);
    IPlayer GetPlayerById(int id);
    void StartGame();
    void EndGame();
    void SendMessageToAllPlayers(int channel, CMessage message);
    void SendMessageToPlayer(int channel, CMessage message, IPlayer player);
  }

  public interface ISessionEventHandler {
    void OnPlayerJoinedSession(IPlayer player, ISession session);
    void OnPlayerLeftSession(IPlayer player, ISession session);
    void OnGameStarted(ISession session);
    void OnGameEnded(ISession session);
    void OnSessionEnded(ISession session);
    void OnSessionUpdate(TTime elapsed);
    void OnHostChanged(ISession session);
    void OnJoinInvited();
  }

  public interface IInvitationHandler {
    void OnInvitationAccepted();
  }

  // A session on the stand-in's network: the machines in it in the order that they joined (the
  // first one hosts), its game's version, whether its game is playing and whether it has ended.
  internal class CNetworkSession {
    internal static List<CNetworkSession> Network = new List<CNetworkSession>();

    internal bool XboxLive, Playing, Ended;
    internal Version Version;
    internal List<CSession> Machines = new List<CSession>();
    internal int NextPlayerId = 1;

    internal CNetworkSession(bool xboxLive, Version version) {
      XboxLive = xboxLive;
      Version = version;
    }

    // A row of the sessions list: host, players, most players, version and state.
    internal string Describe(string format, int maxPlayers) {
      return string.Format(format, Machines[0].Name, Machines.Count, maxPlayers, Version.ToString(2), Playing ? "Playing" : "Waiting");
    }
  }

  // A machine in a session with its one local player: its ready flag, the messages sent to it and
  // the game's event handler, which hears what happens in the session as it happens.
  internal class CSession : ISession {
    private Dictionary<CSession, CPlayer> mPlayers = new Dictionary<CSession, CPlayer>();

    internal CNetworkSession Network;
    internal int Id;
    internal string Name;
    internal bool Ready;
    internal Queue<CMessage> Messages = new Queue<CMessage>();
    internal ISessionEventHandler Handler;

    internal CSession(string name, ISessionEventHandler handler) {
      Name = name;
      Handler = handler;
    }

    public bool IsHost { get { return Network.Machines.IndexOf(this) == 0; } }
    public bool IsXboxLive { get { return Network.XboxLive; } }
    public bool IsPlaying { get { return Network.Playing; } }
    public bool HasEnded { get { return Network.Ended; } }
    public bool LocalPlayersReady { set { Ready = value; } }
    public bool AreAllPlayersReady { get { return Network.Machines.All(machine => machine.Ready); } }
    public int AllPlayersCount { get { return Network.Machines.Count; } }
    public IPlayer FirstLocalPlayer { get { return PlayerOf(this); } }

    // This machine's view of a machine's player, which keeps the custom data that it was given.
    private CPlayer PlayerOf(CSession machine) {
      CPlayer player;
      if(!mPlayers.TryGetValue(machine, out player)) {
        mPlayers[machine] = player = new CPlayer() { Machine = machine, View = this };
      }
      return player;
    }

    public IPlayer GetPlayerByIndex(int index) {
      return index >= 0 && index < Network.Machines.Count ? PlayerOf(Network.Machines[index]) : null;
    }

    public IPlayer GetPlayerById(int id) {
      CSession machine = Network.Machines.Find(other => other.Id == id);
      return machine != null ? PlayerOf(machine) : null;
    }

    // The machines in the session whose game hears what happens in it.
    private List<CSession> Listeners { get { return Network.Machines.Where(machine => machine.Handler != null).ToList(); } }

    // Joins a session (a new one: hosts it); every machine in it hears that the player joined.
    internal void Enter(CNetworkSession network) {
      Network = network;
      Id = network.NextPlayerId++;
      if(network.Machines.Count == 0) {
        CNetworkSession.Network.Add(network);
      }
      network.Machines.Add(this);
      foreach(CSession machine in Listeners.Where(machine => machine != this)) {
        machine.Handler.OnPlayerJoinedSession(machine.PlayerOf(this), machine);
      }
      if(Handler != null) {
        foreach(CSession machine in network.Machines.ToList()) {
          Handler.OnPlayerJoinedSession(PlayerOf(machine), this);
        }
      }
    }

    // Leaves the session; the others hear it, and if the host left, the next machine hosts.
    internal void Leave() {
      bool host = IsHost;
      if(!Network.Machines.Remove(this)) {
        return;
      }
      if(Network.Machines.Count == 0) {
        CNetworkSession.Network.Remove(Network);
      }
      foreach(CSession machine in Listeners) {
        machine.Handler.OnPlayerLeftSession(machine.PlayerOf(this), machine);
        if(host) {
          machine.Handler.OnHostChanged(machine);
        }
      }
    }

    // The host ends the session for every machine in it.
    internal void End() {
      Network.Ended = true;
      CNetworkSession.Network.Remove(Network);
      foreach(CSession machine in Listeners) {
        machine.Handler.OnSessionEnded(machine);
      }
    }

    public void StartGame() {
      Network.Playing = true;
      foreach(CSession machine in Listeners) {
        machine.Handler.OnGameStarted(machine);
      }
    }

    public void EndGame() {
      Network.Playing = false;
      foreach(CSession machine in Listeners) {
        machine.Handler.OnGameEnded(machine);
      }
    }

    // Puts the message in each other machine's queue, and in this one's where it loops back.
    public void SendMessageToAllPlayers(int channel, CMessage message) {
      foreach(CSession machine in Network.Machines.Where(machine => machine != this || message.Loopback)) {
        machine.Messages.Enqueue(message);
      }
    }

    public void SendMessageToPlayer(int channel, CMessage message, IPlayer player) {
      ((CPlayer)player).Machine.Messages.Enqueue(message);
    }
  }

  // A machine's player as another machine (its view) sees it; only a local player reads messages.
  internal class CPlayer : IPlayer {
    internal CSession Machine, View;

    public int Id { get { return Machine.Id; } }
    public string Name { get { return Machine.Name; } }
    public bool IsLocal { get { return Machine == View; } }
    public bool IsReady { get { return Machine.Ready; } }
    public object CustomData { get; set; }
    public bool MessagesAvailable { get { return IsLocal && Machine.Messages.Count > 0; } }

    public CMessage RetrieveMessage() {
      return MessagesAvailable ? Machine.Messages.Dequeue() : null;
    }
  }
}

namespace Engine.Online.API {
  // The local machine's session: it hosts, joins and leaves sessions on the stand-in's network.
  public static class SessionManager {
    internal static string InvitationHandlerClass;
    internal static CNetworkSession InvitedSession;

    public static ISession Session { get; private set; }

    // The game's version, which a session must share to be joined.
    internal static Version GameVersion { get { return CReflectionHelper.GameAssembly.GetName().Version; } }

    internal static void Reset() {
      CNetworkSession.Network.Clear();
      Session = null;
      InvitedSession = null;
    }

    // Controller one's player hosts a new session, or joins one, leaving the one it was in.
    internal static void Enter(CNetworkSession network, ISessionEventHandler handler) {
      Disconnect();
      CSession session = new CSession(ControllerManager.GetActiveController(0).ProfileName, handler);
      Session = session;
      session.Enter(network);
    }

    // The player accepted an invitation to a session: the handler that the data names takes it.
    internal static void AcceptInvitation(CNetworkSession network) {
      InvitedSession = network;
      ((IInvitationHandler)CReflectionHelper.CreateInstance(InvitationHandlerClass)).OnInvitationAccepted();
    }

    public static void Disconnect() {
      if(Session != null) {
        ((CSession)Session).Leave();
      }
      Session = null;
    }
  }
}

namespace Engine.Games {
  // The lobby of a split-screen race: controller two joins with a and leaves with b; controller
  // one's a opens the game mode once both are in, and its b goes back, releasing controller two.
  public class CTwoPlayerLobby : CMenu {
    public CTwoPlayerLobby(CLayerParams param) : base(param) {
    }

    public string CameraName { get; set; }
    public TVector3 CameraPosition { get; set; }
    public Matrix LeftAvatarTransform { get; set; }
    public Matrix RightAvatarTransform { get; set; }

    protected override void OnOpen(object param) {
      base.OnOpen(param);
      ShowPlayers();
    }

    private void ShowPlayers() {
      IController second = ControllerManager.GetActiveController(EControllerId.ePlayer2);
      UpdatePlayerName(ControllerManager.GetActiveController(EControllerId.ePlayer1), true);
      UpdatePlayerName(second, false);
      ShowButtons(second != null);
    }

    internal override bool HandleInput(string[] command, EControllerId controllerId) {
      bool joined = ControllerManager.GetActiveController(EControllerId.ePlayer2) != null;
      if(command[0] != "a" && command[0] != "b") {
        return false;
      }
      if(controllerId == EControllerId.ePlayer2) {
        ControllerManager.EnableController(controllerId, command[0] == "a");
        ShowPlayers();
      }
      else if(command[0] == "b") {
        ControllerManager.EnableController(EControllerId.ePlayer2, false);
        CloseThisLayer();
        OpenParentMenu();
      }
      else if(joined) {
        CloseThisLayer();
        OpenGameModeLayer();
      }
      return true;
    }

    protected virtual void ShowButtons(bool player2Joined) {
    }

    protected virtual void OpenGameModeLayer() {
    }

    protected virtual void OpenParentMenu() {
    }

    protected virtual void UpdatePlayerName(IController controller, bool leftSide) {
    }
  }

  // The sessions on the network of one kind, Xbox Live or System Link: up and down select one, a
  // joins it, x hosts a new one, y refreshes the list, b goes back.
  public class CSessionsMenu : CMenu {
    public class COpenParams {
      public bool XboxLive { get; set; }
      public bool JoinInvitedSession { get; set; }
    }

    private const int VisibleRows = 4;
    private bool mXboxLive;
    private List<CNetworkSession> mSessions = new List<CNetworkSession>();
    private int mSelected, mFirstRow;

    public CSessionsMenu(CLayerParams param) : base(param) {
    }

    public TTime ScrollingDelay { get; set; }
    public string XboxLiveTitleLabel { get; set; }
    public string SystemLinkTitleLabel { get; set; }
    public string StatusLabel { get; set; }
    public string SessionInfoFormat { get; set; }
    public int MaxPlayers { get; set; }
    public int MaxLocalPlayers { get; set; }
    protected bool ShowFocus { get { return mSessions.Count > 0; } }

    protected virtual ISessionEventHandler SessionEventHandler { get { return null; } }

    // The focus is on the list's selected session, not on the buttons, which show the keys.
    protected override void OnOpen(object param) {
      COpenParams open = param as COpenParams ?? new COpenParams();
      mXboxLive = open.XboxLive;
      HideWindow(XboxLiveTitleLabel, !mXboxLive);
      HideWindow(SystemLinkTitleLabel, mXboxLive);
      Refresh();
      if(open.JoinInvitedSession && SessionManager.InvitedSession != null) {
        SessionEventHandler.OnJoinInvited();
        Join(SessionManager.InvitedSession);
      }
    }

    private void Refresh() {
      mSessions = CNetworkSession.Network.Where(session => session.XboxLive == mXboxLive).ToList();
      mSelected = mFirstRow = 0;
      ShowStatus(mSessions.Count == 0 ? "No sessions found." : mSessions.Count + " session(s) found.");
      ShowButtons(true);
      ShowArrows();
    }

    private void ShowStatus(string text) {
      ChangeLabelText(StatusLabel, new StringBuilder(text));
    }

    private void ShowArrows() {
      ShowUpArrow(mFirstRow > 0);
      ShowDownArrow(mFirstRow + VisibleRows < mSessions.Count);
    }

    internal override void OnUpDown(int step) {
      if(mSelected + step >= 0 && mSelected + step < mSessions.Count) {
        mSelected += step;
        mFirstRow = Math.Max(Math.Min(mFirstRow, mSelected), mSelected - VisibleRows + 1);
        ShowArrows();
      }
    }

    // Joins a session of the same version that is still on the network and has room.
    private void Join(CNetworkSession session) {
      int version = session.Version.CompareTo(SessionManager.GameVersion);
      if(version != 0) {
        OpenVersionMismatchDialog(version < 0);
      }
      else if(!CNetworkSession.Network.Contains(session)) {
        Refresh();
        ShowStatus("The session is no longer available.");
      }
      else if(session.Machines.Count >= MaxPlayers) {
        ShowStatus("The session is full.");
      }
      else {
        Enter(session);
      }
    }

    private void Enter(CNetworkSession session) {
      SessionManager.Enter(session, SessionEventHandler);
      CloseThisLayer();
      OpenOnlineGameModeLayer();
    }

    protected override void OnAccept(TAction action, EControllerId controllerId) {
      if(ShowFocus) {
        Join(mSessions[mSelected]);
      }
    }

    protected override void OnXButtonPressed(TAction action, EControllerId controllerId) {
      Enter(new CNetworkSession(mXboxLive, SessionManager.GameVersion));
    }

    protected override void OnYButtonPressed(TAction action, EControllerId controllerId) {
      Refresh();
    }

    internal override void Print(TextWriter writer) {
      base.Print(writer);
      for(int row = mFirstRow; row < Math.Min(mSessions.Count, mFirstRow + VisibleRows); ++row) {
        writer.WriteLine((row == mSelected ? "  > " : "    ") + mSessions[row].Describe(SessionInfoFormat, MaxPlayers));
      }
    }

    protected virtual void OpenOnlineGameModeLayer() {
    }

    protected virtual void OpenVersionMismatchDialog(bool olderVersion) {
    }

    protected virtual void ShowUpArrow(bool show) {
    }

    protected virtual void ShowDownArrow(bool show) {
    }

    protected virtual void ShowButtons(bool show) {
    }
  }
}
