/*
 * Lobby where a second local player can join. It places the lobby camera and puts the two avatars
 * one unit to either side. It shows the press-A and press-B prompts depending on whether player 2
 * has joined, and names the layers opened when starting or backing out.
 */
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{  
public class CTwoPlayerLobbyScreen : CTwoPlayerLobby
{

public CTwoPlayerLobbyScreen(CLayerParams param)
    : base(param)
{
    CameraName = "VehicleSetup";
    CameraPosition = new TVector3(0, 0.6f, -4);
    LeftAvatarTransform = Matrix.CreateTranslation(1, 0, 0);
    RightAvatarTransform = Matrix.CreateTranslation(-1, 0, 0);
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

protected override void ShowButtons(bool player2Joined)
{
    // Before player 2 joins only Player2PressA shows. After joining, Player1PressA and
    // Player2PressB show and Player2PressA hides.
    HideWindow("Player1PressA", !player2Joined);
    HideWindow("Player2PressA", player2Joined);
    HideWindow("Player2PressB", !player2Joined);
}

protected override void OpenGameModeLayer()
{
    LayerManager.OpenLayer("SplitScreenGameMode", null);
}

protected override void OpenParentMenu()
{
    LayerManager.OpenLayer("MultiplayerMenu", null);
}

protected override void UpdatePlayerName(IController controller, bool leftSide)
{
    // A null controller shows an empty name instead of a profile name.
    ChangeLabelText(leftSide ? "Player1Name" : "Player2Name", new System.Text.StringBuilder(controller != null ? controller.ProfileName : ""));
}

}
}
