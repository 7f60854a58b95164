/*
 * Checks how the plug-in starts and reads emotes. It covers the shared start that Host made with a
 * bad wheel key, a second start with WheelKey = G in its own AssemblyLoadContext, and clip files
 * loaded through Host.Load.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace CrackEmotes.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsItsSettingsEmotesAndPatches()
    {
        Assert.Contains("[Warning:CRACK Emotes] WheelKey 'Nope' isn't a key name, using B", Host.LoadLog);
        Assert.Contains("CRACK Emotes 0.1.0 loaded, 2 emotes, wheel key B", Host.LoadLog);
        Assert.Equal(Key.B, Plugin.WheelKey);
        Assert.Equal(new[] { "Dance", "Wave" }, Emote.All.Select(e => e.Name));
        Assert.NotNull(Host.Spawn().GetComponent<Emoter>());
    }

    // A second game, set to G, loaded apart from the first (its own engine, BepInEx and game) as a fresh start is.
    [Fact]
    public void TakesTheWheelKeyFromTheSettings()
    {
        var stubs = new Apart().LoadFromAssemblyName(new AssemblyName("Stubs"));
        var game = Host.Game("WheelKey = G");
        // Types from that context differ from the ones compiled against, so Start is found and
        // called by reflection.
        var log = Host.Capture(() => stubs.GetType("BepInEx.Bootstrap.Chainloader").GetMethod("Start").Invoke(null, [game]));
        Assert.Contains("loaded, 2 emotes, wheel key G", log);
        Assert.DoesNotContain("Warning", log);
    }

    class Apart : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName name) =>
            name.Name == "Stubs" ? LoadFromAssemblyPath(Path.Combine(System.AppContext.BaseDirectory, "Stubs.dll")) : null;
    }

    [Fact]
    public void LoadTakesFilesInNameOrderAndSkipsBadOnes()
    {
        var (emotes, log) = Host.Load(
            ("b.json", Host.Clip("Bee", true, ["Hips"], [0, 0, 0, 1], [0, 1, 0])),
            ("A.json", Host.Clip("Ay", false, ["Hips"], [0, 0, 0, 1, 0, 0, 0, 1], [0, 1, 0, 0, 1, 0])),
            ("c.json", Host.Clip("Short", true, ["Hips", "Head"], [0, 0, 0, 1], [0, 1, 0])),
            ("d.json", "not json"));
        // A.json sorts before b.json. c.json names two bones but carries one bone's rotation for
        // its frame, and d.json does not parse, so both are dropped.
        Assert.Equal(new[] { "Ay", "Bee" }, emotes.Select(e => e.Name));
        Assert.Contains("Skipped emote 'c.json': frame data doesn't match its bone list", log);
        Assert.Contains("Skipped emote 'd.json'", log);
    }

    [Fact]
    public void SampleWrapsALoopAndHoldsAOneShotsLastFrame()
    {
        float[] rot = [0, 0, 0, 1, 0, 0, 0.7071068f, 0.7071068f];         // no turn, then 90 degrees about Z
        var (emotes, _) = Host.Load(
            ("loop.json", Host.Clip("Loop", true, ["Hips"], rot, [0, 1, 0, 0, 2, 0])),
            ("once.json", Host.Clip("Once", false, ["Hips"], rot, [0, 1, 0, 0, 2, 0])));
        var pose = new Quaternion[1];
        // Halfway between the two frames: 45 of the 90 degrees, and hips y 1.5, between 1 and 2.
        emotes[0].Sample(1.5f, pose, out var hips);
        Assert.Equal(45, Quaternion.Angle(pose[0], Quaternion.identity), 1);
        Assert.Equal(1.5f, hips.y, 3);
        // Long past its end, the one-shot holds its last frame.
        emotes[1].Sample(5, pose, out hips);
        Assert.Equal(90, Quaternion.Angle(pose[0], Quaternion.identity), 1);
        Assert.Equal(2, hips.y, 3);
    }
}
