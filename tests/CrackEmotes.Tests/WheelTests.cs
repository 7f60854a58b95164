/*
 * Checks the emote wheel, which is held open with B, the key the shared start falls back to. Pick
 * opens the wheel, points the mouse, and returns the centre label after release; the label names
 * the slice picked or reads EMOTES.
 */
using System.Linq;
using TMPro;

namespace CrackEmotes.Tests;

public class WheelTests
{
    static string Pick(Vector2 mouse)
    {
        Keyboard.current.Press(Key.B);
        Engine.Frame();
        Mouse.current.Move(mouse);
        Engine.Frame();
        // The centre label is the canvas's second-to-last text, and it takes the HUD font set on
        // the Health text at spawn.
        var centre = Object.FindFirstObjectByType<Canvas>(FindObjectsInactive.Include).GetComponentsInChildren<TMP_Text>()[^2];
        Assert.Equal("HUD font", centre.font.name);
        Keyboard.current.Release(Key.B);
        Engine.Frame();
        return centre.text;
    }

    [Fact]
    public void PointingAtASliceAndReleasingPlaysIt()
    {
        for (int i = 0; i < Emote.All.Count; i++)
        {
            Host.Spawn();
            float a = i * 2 * Mathf.PI / Emote.All.Count;
            // Slice i sits at i·2π/n clockwise from up, so Dance is at (0, 200) and Wave at (0,
            // -200).
            Assert.Equal(Emote.All[i].Name, Pick(new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * 200));
            Assert.EndsWith("|" + Emote.All[i].Name, Host.Published());
        }
    }

    [Fact]
    public void ReleasingInTheDeadZonePlaysNothing()
    {
        var p = Host.Spawn();
        // About 28 px from the centre, which is inside the dead zone.
        Assert.Equal("EMOTES", Pick(new Vector2(20, 20)));
        Assert.False(p.GetComponent<Emoter>().Emoting);
        Assert.Equal("", Host.Published());
    }

    [Theory]
    [InlineData("unlocked")]
    [InlineData("ragdolled")]
    public void StaysShut(string why)
    {
        var p = Host.Spawn();
        if (why == "unlocked") Cursor.lockState = CursorLockMode.None;
        else p.IsRagdolled = true;
        Keyboard.current.Press(Key.B);
        Engine.Frame();
        Assert.False(EmoteWheel.IsOpen);
    }

    [Fact]
    public void TheViewHoldsStillWhileItIsOpen()
    {
        var p = Host.Spawn();
        Keyboard.current.Press(Key.B);
        Engine.Frame();
        Mouse.current.Move(new Vector2(50, 0));
        Engine.Frame();
        Assert.True(EmoteWheel.IsOpen);
        Assert.Equal(0, Host.Camera(p).eulerAngles.y, 3);
        Keyboard.current.Release(Key.B);
        Engine.Frame();
        Mouse.current.Move(new Vector2(50, 0));
        Engine.Frame();
        // The view held still while the wheel was open; once shut, it turns 50 px × 0.1 = 5
        // degrees.
        Assert.Equal(5, Host.Camera(p).eulerAngles.y, 3);
    }
}
