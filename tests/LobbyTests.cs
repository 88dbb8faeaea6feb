/*
 * End-to-end xUnit tests of the lobby. Each test runs the console player on a script of command
 * lines and checks the screens it prints. Known text is matched exactly, and regular expressions
 * cover values such as a random six-letter lobby code. Friends' Steam IDs are handed out at run
 * time, so InFriendsLobby reads them back from the output to build the expected client screen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Each test starts the player as its own process, types lines into it and reads the screens it prints.
public class LobbyTests
{
    private static readonly string User = Environment.UserName;
    private const string FindLobby = "== find lobby | net: off";

    private static (string Output, string[] Screens) Play(params string[] lines)
    {
        // Runs the built Lobby.dll from the test's own output folder under the dotnet host, with
        // both standard streams redirected.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Lobby.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
        using Process player = Process.Start(start);
        player.StandardInput.Write(string.Join("\n", lines) + "\n");
        // All lines go in at once and input is then closed, so the player's read loop ends at end
        // of input even without a quit line.
        player.StandardInput.Close();
        // Output is read to the end before waiting for exit, so a full output pipe cannot stall
        // the player.
        string output = player.StandardOutput.ReadToEnd();
        player.WaitForExit();
        // The player prints exactly one line starting with "== " per input line, and usage hints
        // or "hosts lobby" lines do not match, so Screens[i] is the screen after input line i.
        return (output, output.Split('\n').Where(line => line.StartsWith("== ")).ToArray());
    }

    private static string InFriendsLobby(string output, string friend, string info)
    {
        // Captures the digits in parentheses after the friend's name in the line HostFriendLobby
        // prints; that is the friend's Steam ID, which the client screen shows as its target.
        return $"== in lobby: {info} | net: client of {Regex.Match(output, $@"{friend} \((\d+)\) hosts").Groups[1].Value}";
    }

    [Fact]
    public void CreatingALobbyShowsItsCodePasswordAndTheHostCard()
    {
        // Doubled braces give the regex quantifier {6} inside an interpolated string; the host's
        // card shows the star and the 184x184 avatar size.
        Assert.Matches($@"^== in lobby: Code: [A-Z]{{6}} Password: secret \| {Regex.Escape(User)} \* 184x184 Red \| net: host$", Play("create secret").Screens[0]);
    }

    [Fact]
    public void JoiningByCodeNeedsAKnownCode()
    {
        var (output, screens) = Play("friend bob ABCDEF", "join ZZZZZZ secret", "join ABCDEF secret");
        // screens[1..] skips the screen after the friend line; the unknown code ZZZZZZ leaves the
        // find-lobby screen unchanged.
        Assert.Equal(new[] { FindLobby, InFriendsLobby(output, "bob", "Code: ABCDEF Password: secret") }, screens[1..]);
    }

    [Fact]
    public void AFriendsLobbyIsJoinedFromTheRefreshedList()
    {
        var (output, screens) = Play("friend bob ABCDEF", "friend carol QWERTY", "refresh", "click 2");
        // After refresh both friends' lobbies are listed by code, bob's first, so "click 2" picks
        // carol's; no password was typed, so it shows empty.
        Assert.Equal("== find lobby | lobby 1: ABCDEF | lobby 2: QWERTY | net: off", screens[2]);
        Assert.Equal(InFriendsLobby(output, "carol", "Code: QWERTY Password: "), screens[3]);
    }

    [Fact]
    public void JoinGameOnAFriendEntersTheFriendsLobby()
    {
        var (output, screens) = Play("friend bob ABCDEF", "invite bob");
        Assert.Equal(InFriendsLobby(output, "bob", "Code: ABCDEF Password: "), screens[1]);
    }

    [Fact]
    public void ConnectingPlayersNeedTheirSteamIdAndPasswordOrFriendshipAndLoseTheirCardWhenTheyDrop()
    {
        // Each connect takes the next client ID, 1 to 4 here, so "drop 2" removes bob's accepted
        // connection. A payload is the Steam ID's bytes followed by the password, and a bare
        // connect sends an empty one.
        string[] screens = Play("create secret", "connect bob wrong", "connect bob secret", "connect", "friend carol QWERTY", "connect carol", "drop 2").Screens;
        Assert.Equal(screens[0], screens[1]);
        Assert.EndsWith($" | {User} * 184x184 Red | bob 184x184 Red | net: host", screens[2]);
        Assert.Equal(screens[2], screens[3]);
        // After the drop only the host and carol remain, carol being a friend connecting without a
        // password: screens[6] is screens[0] with carol's card added.
        Assert.Equal(screens[0].Replace(" | net", " | carol 184x184 Red | net"), screens[6]);
    }

    [Fact]
    public void SwitchingTeamGoesRedBlueRed()
    {
        string[] screens = Play("create secret", "team", "team").Screens;
        // Takes the word just before " | net", the team on the last card shown.
        Assert.Equal(new[] { "Red", "Blue", "Red" }, screens.Select(screen => Regex.Match(screen, @"(\w+) \| net").Groups[1].Value));
    }

    [Fact]
    public void AHostWhoLeftIsListedOnceInANewLobby()
    {
        string[] screens = Play("create secret", "leave", "create again").Screens;
        Assert.Equal(FindLobby, screens[1]);
        // The new lobby's screen has the host's card once, right after the new password.
        Assert.EndsWith($"Password: again | {User} * 184x184 Red | net: host", screens[2]);
    }

    [Fact]
    public void AClientWhoLeftJoinsAgain()
    {
        var (output, screens) = Play("friend bob ABCDEF", "join ABCDEF secret", "leave", "join ABCDEF secret");
        Assert.Equal(FindLobby, screens[2]);
        Assert.Equal(InFriendsLobby(output, "bob", "Code: ABCDEF Password: secret"), screens[3]);
    }

    [Fact]
    public void AClientIsSentBackWhenTheHostGoesAway()
    {
        // Dropping client 0 while joined stands for the host leaving; the client must end on the
        // find-lobby screen with networking off.
        Assert.Equal(FindLobby, Play("friend bob ABCDEF", "join ABCDEF secret", "drop 0").Screens[2]);
    }
}
