// The host's part: the game folder with the built plug-in in BepInEx/plugins/CrackEmotes, the chainloader started on
// it as BepInEx does, and a short session in a Steam lobby, printing what happens. BepInEx/config is kept between
// runs, so the settings can be edited there.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

// Drives the plug-in through one scripted session: it starts the chainloader on a game folder,
// hosts a lobby, and spawns the local player plus a copy under the same Steam ID. Frames then run
// by hand while the code presses the plug-in's wheel key, moves the mouse, walks and adds a wall,
// printing lobby data, pose and camera distance after each step.
var game = Path.Combine(AppContext.BaseDirectory, "game");
// Both devices are set before Chainloader.Start, which runs the plug-in's Awake as it adds the
// component, so they already exist by then.
Keyboard.current = new Keyboard();
Mouse.current = new Mouse();
new GameObject("SteamLobby").AddComponent<SteamLobby>();
Chainloader.Start(game);
// The indexer throws KeyNotFoundException if no loaded type carries this GUID; Instance is filled
// in by the plug-in's base constructor.
var plugin = Chainloader.PluginInfos["com.pelvitra.crack.emotes"].Instance;
Console.WriteLine("Settings: " + Path.Combine(game, "BepInEx", "config", "com.pelvitra.crack.emotes.cfg"));

var lobby = SteamLobby.instance;
lobby.HostLobby();
Console.WriteLine("Hosting a lobby; its cmods: " + SteamMatchmaking.GetLobbyData(lobby.currentLobbyID, "cmods"));
var me = Player.Spawn(true, SteamUser.GetSteamID().m_SteamID);
var copy = Player.Spawn(false, SteamUser.GetSteamID().m_SteamID); // you, as another client's game holds you
string Emote() => SteamMatchmaking.GetLobbyMemberData(lobby.currentLobbyID, SteamUser.GetSteamID(), "cme_emote");
void Run(float seconds) { for (float t = 0; t < seconds; t += 1 / 60f) Engine.Frame(); }
Run(0.1f);

// WheelKey is a non-public static field on the plug-in's type; the boxed value must be a Key for
// the cast to succeed.
var key = (Key)plugin.GetType().GetField("WheelKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
Console.WriteLine($"Holding {key} and moving the mouse up");
Keyboard.current.Press(key);
Engine.Frame();
// Engine.Frame zeroes the mouse delta after each frame, so every frame here sees (0, 40) rather
// than a growing sum.
for (int i = 0; i < 5; i++) { Mouse.current.Move(new Vector2(0, 40)); Engine.Frame(); }
// texts[^2] is the second-to-last TMP_Text under the first canvas found, inactive canvases
// included; fewer than two texts throws.
var texts = UnityEngine.Object.FindFirstObjectByType<Canvas>(FindObjectsInactive.Include).GetComponentsInChildren<TMP_Text>();
Console.WriteLine("Wheel centre: " + texts[^2].text);
Keyboard.current.Release(key);
Engine.Frame();
Console.WriteLine("Released; your cme_emote: " + Emote());

var model = me.GetComponentInChildren<PlayerCharacterModel>();
var cam = me.GetComponentInChildren<PlayerCamera>().transform;
bool ItemShown(Player p) => p.GetComponentInChildren<PlayerItemHolder>().CurrentItem.GetComponent<Renderer>().enabled;
float Behind() => Vector3.Distance(cam.position, me.transform.position + Vector3.up * Player.EyeHeight);
Run(0.5f);
Console.WriteLine($"Pose: RightUpperArm at {model.BodyMesh.bones[4].localEulerAngles}, held item shown {ItemShown(me)}, camera {Behind():F2} m from the eye point");
Run(0.5f);
Console.WriteLine($"Half a second later still {Behind():F2} m: the pull-back does not build up");
// The plane at z = -1 faces +z, so only casts heading toward -z hit it; clearing it afterwards
// keeps later frames unaffected.
Physics.Walls.Add((new Vector3(0, 0, -1), new Vector3(0, 0, 1)));
Engine.Frame();
Console.WriteLine($"A wall 1 m behind: the camera comes in to {Behind():F2} m");
Physics.Walls.Clear();
Console.WriteLine($"Your copy in another client's game dances too: RightUpperArm at {copy.GetComponentInChildren<PlayerCharacterModel>().BodyMesh.bones[4].localEulerAngles}, held item shown {ItemShown(copy)}");

me.GetComponent<CharacterInput>().move = new Vector2(0, 1);
Run(0.5f);
Console.WriteLine($"Walked: the emote ended, cme_emote \"{Emote()}\", held item shown {ItemShown(me)}, camera {Behind():F2} m from the eye point, "
    + $"your copy's held item shown {ItemShown(copy)}");

var other = SteamMatchmaking.CreateLobby(new CSteamID(76561197960265730));
SteamMatchmaking.SetLobbyData(other, "cmods", "emotes=0.2.0");
lobby.JoinLobby(other);
Console.WriteLine("Joining a lobby whose host runs emotes 0.2.0 shows: " + lobby.shownMessage);
