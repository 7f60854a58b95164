/*
 * Checks emotes sent through Steam lobby member data and the CrackMods check on joins. The local
 * player publishes a number, a bar and the emote name under cme_emote, and clears the entry when
 * the emote stops. A remote player is driven by writing that entry for Friend.
 */
using static CrackEmotes.Tests.Host;

namespace CrackEmotes.Tests;

public class LobbyTests
{
    const ulong Friend = 76561197960265999;

    /// <summary>
    /// Writes Friend's cme_emote entry in the hosted lobby, as that player's game would.
    /// </summary>
    static void Says(string data) => SteamMatchmaking.SetMemberData(Lobby, new CSteamID(Friend), "cme_emote", data);

    [Fact]
    public void YourEmoteGoesOutInYourMemberData()
    {
        var p = Spawn();
        p.GetComponent<Emoter>().PlayLocal(Emote.Find("Dance"));
        // PlayLocal publishes at once, before any frame runs.
        Assert.Matches(@"^\d+\|Dance$", Published());
        p.GetComponent<CharacterInput>().jump = true;
        Engine.Frame();
        Assert.Equal("", Published());
    }

    [Fact]
    public void ARemotePlayerPlaysWhatItsMemberDataSays()
    {
        var e = Spawn(false, Friend).GetComponent<Emoter>();
        Says("1|Wave");
        Run(0.4f);
        Assert.True(e.Emoting);
        Says("2|Wave");                                  // again from the start: past the first one's end
        Run(0.3f);
        // At 0.7 s in, past one Wave's end, it still plays, so a new number restarts the same
        // emote.
        Assert.True(e.Emoting);
        Says("");
        Run(0.2f);
        Assert.False(e.Emoting);
        Says("3|Dance");
        Run(0.2f);
        Assert.True(e.Emoting);
        // An unknown name stops the emote, just as an empty entry does.
        Says("4|Nope");
        Run(0.2f);
        Assert.False(e.Emoting);
    }

    [Fact]
    public void ARemoteEmoteEndsOnSpeedOnlyAfterItsGrace()
    {
        var p = Spawn(false, Friend);
        Says("5|Dance");
        Model(p).Animator.SetFloat("Speed", 1);
        Run(0.4f);
        Assert.True(p.GetComponent<Emoter>().Emoting);
        // Moving at Speed 1, it still emotes at 0.4 s but has stopped by 0.7 s.
        Run(0.3f);
        Assert.False(p.GetComponent<Emoter>().Emoting);
    }

    [Fact]
    public void TheHostPublishesItsCrackModsList()
    {
        Assert.Equal("emotes=0.1.0", SteamMatchmaking.GetLobbyData(Lobby, "cmods"));
        SteamMatchmaking.SetLobbyData(Lobby, "cmods", "");
        // After the entry is cleared by hand, it comes back on the game's refresh.
        SteamLobby.instance.RefreshModdedLobbyData();
        Assert.Equal("emotes=0.1.0", SteamMatchmaking.GetLobbyData(Lobby, "cmods"));
    }

    [Theory]
    [InlineData("emotes=0.1.0", null)]
    [InlineData("emotes=0.2.0", "CrackMods don't match the host. emotes: host 0.2.0, you 0.1.0")]
    [InlineData(null, "CrackMods don't match the host. emotes: host doesn't have it, you 0.1.0")]
    public void AJoinIsRefusedWhenTheListsDiffer(string hostMods, string shown)
    {
        Spawn();
        var theirs = SteamMatchmaking.CreateLobby(new CSteamID(Friend));
        if (hostMods != null) SteamMatchmaking.SetLobbyData(theirs, "cmods", hostMods);
        var game = SteamLobby.instance;
        game.shownMessage = null;
        game.JoinLobby(theirs);
        Assert.Equal(shown, game.shownMessage);
        // A refused join leaves the game in the lobby that Spawn set.
        Assert.Equal(shown == null ? theirs : Lobby, game.currentLobbyID);
        var gone = new CSteamID(42);                     // a lobby whose host has left: the game's own failure, shown as is
        SteamMatchmaking.SetLobbyData(gone, "cmods", "emotes=0.1.0");
        // Here cmods matches, so the failure is the game's own host check.
        game.JoinLobby(gone);
        Assert.Equal("Error_JoinFailed", game.shownMessage);
    }
}
