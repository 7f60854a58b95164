/*
 * Tests the emote player on freshly spawned players: each case plays an emote through the player's
 * Emoter, steps the engine with Host.Run, and checks the rig, the held item, the camera or the
 * badge. Play adds one frame after PlayLocal, so the first blended pose has been applied when it
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CrackEmotes.Tests.Host;

namespace CrackEmotes.Tests;

public class EmoterTests
{
    static Emoter Play(Player p, Emote emote)
    {
        var e = p.GetComponent<Emoter>();
        e.PlayLocal(emote);
        Engine.Frame();
        return e;
    }

    [Fact]
    public void PoseBlendsInThenFollowsTheClip()
    {
        // Two identical frames, with four quaternion floats per bone: RightUpperArm's (0, 0,
        // 0.7071, 0.7071) is 90 degrees about Z, and the hips sit at y 0.5. Tail is not one of the
        // rig's bones.
        var (clip, _) = Load(("arm.json", Clip("Arm", true, ["Hips", "RightUpperArm", "Tail"],
            [0, 0, 0, 1, 0, 0, 0.7071068f, 0.7071068f, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0.7071068f, 0.7071068f, 0, 0, 0, 1], [0, 0.5f, 0, 0, 0.5f, 0])));
        var p = Spawn();
        Play(p, clip[0]);
        // One frame in, the arm is only partway to 90 degrees, so the pose is blended in rather
        // than snapped.
        var blending = Quaternion.Angle(Bone(p, "RightUpperArm").localRotation, Quaternion.identity);
        Assert.InRange(blending, 0.01f, 10);
        // By 0.3 s the blend is done, and Head, which is absent from the clip, keeps its rest
        // rotation.
        Run(0.3f);
        Assert.Equal(90, Quaternion.Angle(Bone(p, "RightUpperArm").localRotation, Quaternion.identity), 1);
        Assert.Equal(0.5f, Bone(p, "Hips").localPosition.y, 3);
        Assert.Equal(Quaternion.identity, Bone(p, "Head").localRotation);
    }

    /// <summary>
    /// Each entry sets one condition that must end an emote. For a station any non-null component
    /// will do.
    /// </summary>
    static readonly Dictionary<string, Action<Player>> Stoppers = new()
    {
        ["move"] = p => p.GetComponent<CharacterInput>().move = new Vector2(0, 1),
        ["jump"] = p => p.GetComponent<CharacterInput>().jump = true,
        ["hand"] = p => p.GetComponent<CharacterInput>().leftHandUse = true,
        ["airborne"] = p => Model(p).Animator.SetBool("Grounded", false),
        ["crouching"] = p => Model(p).Animator.SetBool("Crouching", true),
        ["ragdoll"] = p => p.IsRagdolled = true,
        ["station"] = p => p.CurrentStation = p,
    };

    [Theory]
    [InlineData("move")]
    [InlineData("jump")]
    [InlineData("hand")]
    [InlineData("airborne")]
    [InlineData("crouching")]
    [InlineData("ragdoll")]
    [InlineData("station")]
    public void StopsBlendingOutAndShowsTheItemAgain(string what)
    {
        var p = Spawn();
        var e = Play(p, Emote.Find("Dance"));
        Run(0.5f);
        Assert.True(e.Emoting);
        Assert.False(Item(p).enabled);
        Stoppers[what](p);
        // The emote ends on the next frame, but the item stays hidden while the pose blends out.
        Engine.Frame();
        Assert.False(e.Emoting);
        Assert.False(Item(p).enabled);
        Run(0.3f);
        Assert.True(Item(p).enabled);
        Assert.False(Model(p).SpectatorLook);
    }

    [Fact]
    public void AOneShotEndsByItself()
    {
        var e = Play(Spawn(), Emote.Find("Wave"));
        // The shipped Wave is still running here and has ended 0.1 s later.
        Run(0.5f);
        Assert.True(e.Emoting);
        Run(0.1f);
        Assert.False(e.Emoting);
    }

    // On the camera: sees it between Player.Update and LateUpdate.
    class Probe : MonoBehaviour
    {
        public Vector3 seen;
        void Update() => seen = transform.position;
    }

    [Fact]
    public void TheCameraPullsBackShortOfWallsAndIsPutBackEachFrame()
    {
        var p = Spawn();
        var eye = p.transform.position + Vector3.up * Player.EyeHeight;
        var probe = Camera(p).gameObject.AddComponent<Probe>();
        Play(p, Emote.Find("Dance"));
        Run(0.5f);
        Assert.True(Model(p).SpectatorLook);
        // The camera is pulled back to (0, 1.3, -2.5), yet during Update the probe finds it at the
        // eye, so other Update code sees the first-person camera.
        Assert.Equal(0, Vector3.Distance(Camera(p).position, new Vector3(0, 1.3f, -2.5f)), 3);
        Assert.Equal(0, Vector3.Distance(probe.seen, eye), 3);
        // With a wall from (0, 0, -1) to (0, 0, 1), the camera stops at z -0.75 instead of -2.5.
        Physics.Walls.Add((new Vector3(0, 0, -1), new Vector3(0, 0, 1)));
        Engine.Frame();
        Assert.Equal(-0.75f, Camera(p).position.z, 3);
    }

    [Fact]
    public void TheCameraStaysWithThirdPersonOff()
    {
        var p = Spawn();
        Plugin.ThirdPerson.Value = false;
        Play(p, Emote.Find("Dance"));
        Run(0.5f);
        Assert.False(Model(p).SpectatorLook);
        Assert.Equal(0, Vector3.Distance(Camera(p).position, p.transform.position + Vector3.up * Player.EyeHeight), 3);
    }

    [Fact]
    public void TheLowerBodyKeepsItsFacingUntilTheEmoteEnds()
    {
        var p = Spawn();
        Play(p, Emote.Find("Dance"));
        // 300 px at 0.1 degrees per pixel turns the view 30 degrees. The model keeps yaw 0 until
        // the jump ends the emote, and then it faces 30.
        Mouse.current.Move(new Vector2(300, 0));
        Run(0.1f);
        Assert.Equal(0, Model(p).transform.eulerAngles.y, 3);
        p.GetComponent<CharacterInput>().jump = true;
        Run(0.3f);
        Assert.Equal(30, Model(p).transform.eulerAngles.y, 3);
    }

    [Fact]
    public void APocketedBadgeFollowsThePosedHips()
    {
        var p = Spawn();
        var badge = p.GetComponentInChildren<IdBadge>();
        Play(p, Emote.Find("Dance"));
        // Right after Play the badge sits at the posed hips plus its pocket offset. Once held, it
        // is left where it is.
        Assert.Equal(0, Vector3.Distance(badge.transform.position, Bone(p, "Hips").position + new Vector3(0.15f, -0.1f, 0.1f)), 5);
        badge.currentState = IdBadge.State.Held;
        var held = badge.transform.position;
        Run(0.2f);
        Assert.Equal(held, badge.transform.position);
    }
}
