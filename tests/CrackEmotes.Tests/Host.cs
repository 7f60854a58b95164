/*
 * Sets up the state that all tests share and the helpers they use. The static constructor runs
 * once: it builds a game folder whose settings hold a bad wheel key, starts the chainloader on it
 * while capturing its output into LoadLog, and then hosts the lobby that tests publish into. Spawn
 * resets the shared state that tests change before it makes a player. Because this state is
 * static, the assembly attribute runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Bootstrap;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrackEmotes.Tests;

// The host's part for the tests: one game folder, the mod loaded into it by the chainloader once per run, and a
// hosted lobby. Each test spawns its own players; the ones before are switched off.
static class Host
{
    public static readonly string LoadLog;
    public static readonly CSteamID Lobby;
    public static CSteamID Me => SteamUser.GetSteamID();

    static Host()
    {
        new GameObject("SteamLobby").AddComponent<SteamLobby>();
        // Not a key name, so LoadTests can check the warning and the fallback to B.
        var game = Game("WheelKey = Nope");
        LoadLog = Capture(() => Chainloader.Start(game));
        // The lobby is hosted after the plug-in loads, so it already has the cmods entry that
        // LobbyTests reads.
        SteamLobby.instance.HostLobby();
        Lobby = SteamLobby.instance.currentLobbyID;
    }

    // A game folder with the built plug-in and its emotes in BepInEx/plugins/CrackEmotes, and these settings.
    public static string Game(string settings)
    {
        var game = Directory.CreateTempSubdirectory().FullName;
        var plugin = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", "CrackEmotes", "Emotes")).Parent.FullName;
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "Emotes/*.json").Append(Path.Combine(AppContext.BaseDirectory, "CrackEmotes.dll")))
            File.Copy(f, Path.Combine(plugin, Path.GetRelativePath(AppContext.BaseDirectory, f)));
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Emotes]\n" + settings + "\n");
        return game;
    }

    public static string Capture(Action action)
    {
        var was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); } finally { Console.SetOut(was); }
        return log.ToString();
    }

    public static Player Spawn(bool owned = true, ulong steamId = 0)
    {
        // Switching off earlier players keeps them from acting in later frames.
        foreach (var e in Emoter.All) e.gameObject.SetActive(false);
        Keyboard.current = new Keyboard();
        Mouse.current = new Mouse();
        Physics.Walls.Clear();
        // One join test moves the game to another lobby, and one camera test turns ThirdPerson
        // off.
        SteamLobby.instance.currentLobbyID = Lobby;
        Plugin.ThirdPerson.Value = true;
        var p = Player.Spawn(owned, steamId == 0 ? Me.m_SteamID : steamId);
        Engine.Frame();
        return p;
    }

    public static void Run(float seconds)
    {
        // Steps of 1/60 s: Run(0.5f) gives about 30 frames, or one more if float rounding leaves
        // the sum just short.
        for (float t = 0; t < seconds; t += 1 / 60f) Engine.Frame();
    }

    public static PlayerCharacterModel Model(Player p) => p.GetComponentInChildren<PlayerCharacterModel>();
    public static Transform Bone(Player p, string name) => Model(p).BodyMesh.bones.First(b => b.name == name);
    public static Renderer Item(Player p) => p.GetComponentInChildren<PlayerItemHolder>().CurrentItem.GetComponent<Renderer>();
    public static Transform Camera(Player p) => p.GetComponentInChildren<PlayerCamera>().transform;
    public static string Published() => SteamMatchmaking.GetLobbyMemberData(Lobby, Me, "cme_emote");

    // Loads these files with Emote.Load, apart from the shipped emotes, which are put back after.
    public static (List<Emote> emotes, string log) Load(params (string file, string json)[] files)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var (file, json) in files) File.WriteAllText(Path.Combine(dir, file), json);
        // Emptied so that Emote.Load's result can be copied out alone before the shipped list is
        // restored.
        var shipped = Emote.All.ToList();
        Emote.All.Clear();
        var log = Capture(() => Emote.Load(dir));
        var loaded = Emote.All.ToList();
        Emote.All.Clear();
        Emote.All.AddRange(shipped);
        return (loaded, log);
    }

    public static string Clip(string name, bool loop, string[] bones, float[] rot, float[] hips) =>
        JsonSerializer.Serialize(new { name, fps = 1, loop, frames = hips.Length / 3, bones, rot, hips });
}
