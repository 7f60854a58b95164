// Stand-in for Steamworks.NET and Steam's lobbies: lobbies, their data and each member's own data, kept in memory.
// The local user is SteamUser.GetSteamID(); the host plays another client by writing data under that client's ID.
using System.Collections.Generic;

namespace Steamworks;

public struct CSteamID(ulong id)
{
    public ulong m_SteamID = id;
    public static readonly CSteamID Nil = default;
    public bool IsValid() => m_SteamID != 0;
}

public static class SteamUser
{
    public static CSteamID GetSteamID() => new(76561197960265729);
}

public static class SteamMatchmaking
{
    static readonly Dictionary<ulong, ulong> owners = new();
    static readonly Dictionary<(ulong, string), string> lobbyData = new();
    static readonly Dictionary<(ulong, ulong, string), string> memberData = new();

    /// <summary>
    /// Returns the lobby ID at once and takes an owner, where Steamworks.NET's CreateLobby takes a
    /// lobby type and size and answers later through a callback.
    /// </summary>
    public static CSteamID CreateLobby(CSteamID owner)
    {
        var lobby = new CSteamID(109775240000000000 + (ulong)owners.Count + 1);
        owners[lobby.m_SteamID] = owner.m_SteamID;
        return lobby;
    }

    public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => new(owners.GetValueOrDefault(steamIDLobby.m_SteamID));

    public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
    {
        lobbyData[(steamIDLobby.m_SteamID, pchKey)] = pchValue;
        return true;
    }

    public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => lobbyData.GetValueOrDefault((steamIDLobby.m_SteamID, pchKey), "");

    public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
        SetMemberData(steamIDLobby, SteamUser.GetSteamID(), pchKey, pchValue);

    public static void SetMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey, string pchValue) =>
        memberData[(steamIDLobby.m_SteamID, steamIDUser.m_SteamID, pchKey)] = pchValue;

    public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) =>
        memberData.GetValueOrDefault((steamIDLobby.m_SteamID, steamIDUser.m_SteamID, pchKey), "");
}
