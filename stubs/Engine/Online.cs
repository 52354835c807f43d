// Stand-in for the maker's engine online play and multiplayer menus (namespaces Engine.Online,
// Engine.Online.API, Engine.Games). Xbox Live and System Link are services that are not rebuilt:
// sessions live in the stand-in's network inside the process (see README).
using Engine.Gui;
using Engine.Input;
using Engine.Online;
using Microsoft.Xna.Framework;

namespace Engine.Online {
  public class CMessage {
    public CMessage(int code, bool reliable, bool inOrder, bool loopback) {
      Code = code;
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
}

namespace Engine.Online.API {
  public static class SessionManager {
    internal static string InvitationHandlerClass;

    public static ISession Session { get; private set; }

    public static void Disconnect() {
      Session = null;
    }
  }
}

namespace Engine.Games {
  public class CTwoPlayerLobby : CMenu {
    public CTwoPlayerLobby(CLayerParams param) : base(param) {
    }

    public string CameraName { get; set; }
    public TVector3 CameraPosition { get; set; }
    public Matrix LeftAvatarTransform { get; set; }
    public Matrix RightAvatarTransform { get; set; }

    protected virtual void ShowButtons(bool player2Joined) {
    }

    protected virtual void OpenGameModeLayer() {
    }

    protected virtual void OpenParentMenu() {
    }

    protected virtual void UpdatePlayerName(IController controller, bool leftSide) {
    }
  }

  public class CSessionsMenu : CMenu {
    public class COpenParams {
      public bool XboxLive { get; set; }
      public bool JoinInvitedSession { get; set; }
    }

    public CSessionsMenu(CLayerParams param) : base(param) {
    }

    public TTime ScrollingDelay { get; set; }
    public string XboxLiveTitleLabel { get; set; }
    public string SystemLinkTitleLabel { get; set; }
    public string StatusLabel { get; set; }
    public string SessionInfoFormat { get; set; }
    public int MaxPlayers { get; set; }
    public int MaxLocalPlayers { get; set; }
    protected bool ShowFocus { get { return true; } }

    protected virtual ISessionEventHandler SessionEventHandler { get { return null; } }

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
