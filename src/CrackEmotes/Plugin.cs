/*
 * Sets up the mod and hooks it into the game's Player code. Awake reads the config, loads emotes
 * from an Emotes folder beside the plugin's DLL, applies every Harmony patch in the assembly, then
 * creates a hidden, scene-surviving object that hosts the wheel. The patches give each player an
 * Emoter when it starts on the client, apply its pose after the player's LateUpdate, undo the
 * camera pull-back before the owner's Update, zero the look input while the wheel is open, and pin
 * the lower-body yaw while an emote holds it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CrackEmotes;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.pelvitra.crack.emotes",
        Name = "CRACK Emotes", Version = "0.1.0";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> ThirdPerson;
    internal static ConfigEntry<float> CameraDistance;
    internal static Key WheelKey;

    void Awake()
    {
        Log = Logger;
        var key = Config.Bind("Emotes", "WheelKey", "B", "Hold to open the emote wheel (a key name, e.g. B, G, T).");
        ThirdPerson = Config.Bind("Emotes", "ThirdPersonCamera", true,
            "Pull the camera back while you emote so you can see yourself.");
        CameraDistance = Config.Bind("Emotes", "CameraDistance", 2.5f,
            "How far back the emote camera sits (metres).");
        // The match ignores case, so "b" and "B" both give Key.B; any other text falls back to B.
        if (!System.Enum.TryParse(key.Value, true, out WheelKey))
        {
            Log.LogWarning($"WheelKey '{key.Value}' isn't a key name, using B");
            WheelKey = Key.B;
        }

        CrackMods.Shared.ModHandshake.Install(Guid);

        Emote.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "Emotes"));

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

        var go = new GameObject("CrackEmotes");
        go.hideFlags = HideFlags.HideAndDontSave;
        // Without this the wheel's host would be destroyed on the next scene load.
        DontDestroyOnLoad(go);
        go.AddComponent<EmoteWheel>();

        Log.LogInfo($"{Name} {Version} loaded, {Emote.All.Count} emotes, wheel key {WheelKey}");
    }
}

[HarmonyPatch]
internal static class Patches
{
    // Every Player, local or remote, gets an Emoter when it comes alive.
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnStartClient")]
    static void AddEmoter(Player __instance)
    {
        // The check keeps a second OnStartClient call from adding a duplicate Emoter.
        if (__instance.GetComponent<Emoter>() == null)
            __instance.gameObject.AddComponent<Emoter>();
    }

    // Apply the emote pose after the player's own LateUpdate.
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "LateUpdate")]
    static void Pose(Player __instance)
    {
        if (__instance.GetComponent<Emoter>() is { } e) e.LateApply();
    }

    // Undo the camera pull-back at the top of the owner's frame.
    [HarmonyPrefix, HarmonyPatch(typeof(Player), "Update")]
    static void RestoreCamera(Player __instance)
    {
        // Only the owned player runs this, so remote players never touch the local camera.
        if (__instance.isOwned) Emoter.RestoreCamera();
    }

    // While the wheel is open the mouse steers the wheel, not the view.
    [HarmonyPrefix, HarmonyPatch(typeof(Player), "ReadLook")]
    static bool BlockLook(ref Vector2 __result)
    {
        if (!EmoteWheel.IsOpen) return true;
        __result = Vector2.zero;
        // Returning false skips the game's ReadLook, so the zeroed result is what the player sees.
        return false;
    }

    static readonly AccessTools.FieldRef<PlayerCharacterModel, float> LowerBodyYaw =
        AccessTools.FieldRefAccess<PlayerCharacterModel, float>("_lowerBodyYaw");

    // While an emote holds the body still, pin the model's lower-body yaw
    // instead of letting it follow.
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerCharacterModel), "UpdateLowerBodyRotation")]
    static bool FreezeYaw(PlayerCharacterModel __instance)
    {
        if (!Emoter.Frozen(__instance, out float yaw)) return true;
        LowerBodyYaw(__instance) = yaw;
        // The rotation is set here too, because the skipped original would normally apply the yaw
        // to the transform.
        __instance.transform.rotation = Quaternion.Euler(0, yaw, 0);
        return false;
    }
}
