/*
 * Runs the start-light sequence before a race. Each time more than a second of unpaused,
 * non-fading time builds up, the layer moves one state forward, changes which Black, Red and Green
 * light windows are visible, and plays a sound cue. A second after the lights turn green it closes
 * itself. GreenLight lets other code see when the green state has been reached.
 */
using Engine;
using Engine.Gui;
using Engine.Input;
using Engine.Audio;
using Engine.Physics;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
public class CCountdownWindow : CLayer, ICountdownLayer
{
    /// <summary>
    /// States move strictly in declared order, one per elapsed second. Green is the last state, and
    /// the next tick after it closes the layer.
    /// </summary>
    private enum EColor
    {
        Black = 0,
        Red1 = 1,
        Red2 = 2,
        Red3 = 3,
        Green = 4,
    }

    /// <summary>
    /// Holds the time built up since the last step. It is cleared on open and at every step.
    /// </summary>
    private TTime mTimer;
    private EColor mColor;

    public bool Paused { get; set; }

public CCountdownWindow(CLayerParams param)
    : base(param)
{
    Paused = false;
}

/// <summary>
/// Each light group is three windows, named label plus 1, 2 and 3. For example, ShowLights("Red",
/// true, false, false) shows Red1 and hides Red2 and Red3.
/// </summary>
private void ShowLights(string label, bool show1, bool show2, bool show3)
{
    HideWindow(label + "1", false == show1);
    HideWindow(label + "2", false == show2);
    HideWindow(label + "3", false == show3);
}

protected override void OnOpen(object param)
{
    base.OnOpen(param);

    // Resetting here means a reopened countdown starts from Black with a fresh timer.
    mTimer.Clear();
    mColor = EColor.Black;
    ShowLights("Black", true, true, true);
    ShowLights("Red", false, false, false);
    ShowLights("Green", false, false, false);

    SoundPlayer.PlaySound("CountdownReady");
}

protected override void OnClose(bool closingAllLayers)
{
    base.OnClose(closingAllLayers);
}

public override void Update(TTime elapsed)
{
    // Time does not build up while paused or while the layer fades in or out, so the first second
    // only starts counting once the fade-in ends.
    if(false == Paused && false == IsFadingIn && false == IsFadingOut)
    {
        mTimer += elapsed;
        // The test is strictly greater than 1000 ms. The timer is cleared instead of reduced, so
        // any overshoot is dropped and each step takes at least a second.
        if (1000 < mTimer.Milliseconds)
        {
            mTimer.Clear();

            switch (mColor)
            {
            case EColor.Black:
                {
                    ShowLights("Black", false, true, true);
                    ShowLights("Red", true, false, false);
                    mColor = EColor.Red1;

                    SoundPlayer.PlaySound("Countdown3");
                }
                break;
            case EColor.Red1:
                {
                    ShowLights("Black", false, false, true);
                    ShowLights("Red", true, true, false);
                    mColor = EColor.Red2;
                    
                    SoundPlayer.PlaySound("Countdown2");
                }
                break;
             case EColor.Red2:
                {
                    // At this point all black lights are hidden and all three red lights are lit.
                    ShowLights("Black", false, false, false);
                    ShowLights("Red", true, true, true);
                    mColor = EColor.Red3;
                    
                    SoundPlayer.PlaySound("Countdown1");
                }
                break;
             case EColor.Red3:
                {
                    ShowLights("Red", false, false, false);
                    ShowLights("Green", true, true, true);
                    mColor = EColor.Green;
                    
                    SoundPlayer.PlaySound("CountdownGo");
                }
                break; 
            case EColor.Green:
                {
                    CloseThisLayer();
                }
                break;
            }
        }
    }

    base.Update(elapsed);
}

/// <summary>
/// Stays true from the green step until OnOpen resets the state to Black, including after the layer
/// has closed.
/// </summary>
public bool GreenLight
{
    get
    {
        return EColor.Green == mColor;
    }
}


}
}
