using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace CrackMods.Shared;

/// <summary>
/// Every CrackMods installation reads the host's list of installed CrackMods out of the lobby and
/// won't enter a lobby running a different bundle — joining someone with mods you don't have just
/// produces a crash or a spam of null-reference errors. It keys on the mods actually installed and
/// their versions, so it also catches two players using different versions of the same mod pack.
/// </summary>
internal static class ModHandshake
{
    internal const string GuidPrefix = "com.pelvitra.crack.";
    private const string LobbyKey = "cmods";

    private static string _ownGuid;
    private static string _pendingReason;

    /// <summary>
    /// Entries are "suffix=version", plus "+extra" when given, joined by ';' in key order so that
    /// equal installs give equal strings; e.g. com.pelvitra.crack.foo at 1.2.0 gives "foo=1.2.0".
    /// </summary>
    internal static string LocalToken() =>
        string.Join(";", Chainloader.PluginInfos
            .OrderBy(k => k.Key)
            .Where(k => k.Key.StartsWith(GuidPrefix))
            .Select(k =>
            {
                var t = k.Key.Substring(GuidPrefix.Length) + "=" + k.Value.Metadata.Version?.ToString();
                var plugin = k.Value.Instance;
                // HandshakeExtra is read only through a static getter, since GetValue is called
                // with a null target.
                var extra = plugin != null ? AccessTools.Property(plugin.GetType(), "HandshakeExtra") : null;
                if (extra != null && extra.GetGetMethod() != null && extra.GetGetMethod().IsStatic)
                    t += "+" + extra.GetValue(null, null);
                return t;
            })
            .ToArray());

    /// <summary>
    /// The leader is the alphabetically first installed CrackMods GUID, so exactly one mod per
    /// install publishes and checks. With none installed, any caller counts as leader.
    /// </summary>
    private static bool IsLeader(string ownGuid) =>
        Chainloader.PluginInfos.Keys
            .Where(k => k.StartsWith(GuidPrefix)).OrderBy(k => k).FirstOrDefault() is not { } first
        || first == ownGuid;

    internal static void Install(string ownGuid) => _ownGuid = ownGuid;

    private static void Publish(SteamLobby lobby)
    {
        if (!IsLeader(_ownGuid) || lobby == null || !lobby.currentLobbyID.IsValid()) return;
        var token = LocalToken();
        SteamMatchmaking.SetLobbyData(lobby.currentLobbyID, LobbyKey, token);
        Debug.Log("[CrackMods] lobby mods: " + token);
    }

    internal static string Describe(string host, string local)
    {
        // Entries without '=' are dropped, and only the first '=' splits, so any "+extra" stays
        // part of the value.
        static Dictionary<string, string> Parse(string s) =>
            (s ?? "").Split(';').Where(e => e.Contains("=")).ToDictionary(e => e.Substring(0, e.IndexOf('=')), e => e.Substring(e.IndexOf('=') + 1));
        var h = Parse(host);
        var l = Parse(local);
        var diffs = new List<string>();
        foreach (var id in h.Keys.Union(l.Keys).OrderBy(k => k))
        {
            h.TryGetValue(id, out var hv);
            l.TryGetValue(id, out var lv);
            if (hv != lv) diffs.Add(id + ": host " + (hv ?? "doesn't have it") + ", you " + (lv ?? "don't have it"));
        }
        return "CrackMods don't match the host. " + string.Join(". ", diffs);
    }

    // The host advertises its list once the lobby exists, and again whenever the game refreshes
    // its modded lobby data.
    [HarmonyPatch(typeof(SteamLobby), "OnLobbyCreated")]
    private static class PublishPatch
    {
        private static void Postfix(SteamLobby __instance) => Publish(__instance);
    }

    [HarmonyPatch(typeof(SteamLobby), "RefreshModdedLobbyData")]
    private static class RefreshPatch
    {
        private static void Postfix(SteamLobby __instance) => Publish(__instance);
    }

    // Refuses the join when the host's list differs from ours; only the leading mod of the pack
    // does the check, so it happens once per installation.
    [HarmonyPatch(typeof(SteamLobby), "HostIsInLobby")]
    private static class JoinCheckPatch
    {
        private static bool Prefix(CSteamID lobby, ref bool __result)
        {
            // Non-leaders leave the original method untouched.
            if (!IsLeader(_ownGuid)) return true;
            var host = SteamMatchmaking.GetLobbyData(lobby, LobbyKey);
            var local = LocalToken();
            // Exact string comparison, so order, versions and extras must all agree.
            if (host == local) return true;
            _pendingReason = Describe(host, local);
            Debug.LogWarning("[CrackMods] refusing to join: " + _pendingReason);
            __result = false;
            return false;
        }
    }

    // The reason is parked until the game reports the failed join, then shown once in place of the
    // generic Error_JoinFailed message.
    [HarmonyPatch(typeof(SteamLobby), "FailConnect")]
    private static class FailMessagePatch
    {
        private static void Prefix(ref string messageKey)
        {
            // Only the generic join failure is replaced. Other failures keep their own message,
            // and the reason stays parked until the next generic one.
            if (_pendingReason == null || messageKey != "Error_JoinFailed") return;
            messageKey = _pendingReason;
            _pendingReason = null;
        }
    }
}
