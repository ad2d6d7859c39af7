/*
 * Checks the readers for JSON messages posted by the panel page. A message is accepted only from
 * the expected source under PilotOptions.Origin, with the right kind, version 1 and no unknown
 * property. Read ids map to wallet approval pages and account paths.
 */
using Elmeza.Launcher;

namespace Elmeza.Tests;

public class PanelMessagesTests
{
    private static readonly Uri Panel = PilotOptions.Origin;
    private const string Source = "http://localhost:3002/jogo";
    private static readonly Guid Id = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");

    /// <summary>
    /// Builds {"kind":"…","version":1…}. The extra text goes in before the closing brace, so it
    /// must start with a comma.
    /// </summary>
    private static string Message(string kind, string extra = "") =>
        "{\"kind\":\"" + kind + "\",\"version\":1" + extra + "}";

    /// <summary>
    /// The id is written in Guid's default hyphenated form, the same form the approval page URL
    /// expects.
    /// </summary>
    private static string WithId(string kind, string extra = "") => Message(kind, ",\"id\":\"" + Id + "\"" + extra);

    [Fact]
    public void WalletRequestFromThePanelGivesItsApprovalPage()
    {
        Assert.True(WalletBrowserProtocol.TryRead(Source, WithId("elmeza.wallet.open"), Panel, out Guid id));
        Assert.Equal(Id, id);
        // true gives the localhost:3000 host and false the public portal; both put the id after
        // /launcher/wallet/.
        Assert.Equal("http://localhost:3000/launcher/wallet/" + Id, WalletBrowserProtocol.ApprovalPage(id, true).AbsoluteUri);
        Assert.Equal("https://game-portal.example/launcher/wallet/" + Id, WalletBrowserProtocol.ApprovalPage(id, false).AbsoluteUri);

        // The same message from port 3003 is refused, and the id comes back as Guid.Empty.
        Assert.False(WalletBrowserProtocol.TryRead("http://localhost:3003/jogo", WithId("elmeza.wallet.open"), Panel, out id));
        Assert.Equal(Guid.Empty, id);
        // The unknown "x" property alone makes the message fail.
        Assert.False(WalletBrowserProtocol.TryRead(Source, WithId("elmeza.wallet.open", ",\"x\":1"), Panel, out _));
    }

    [Fact]
    public void AccountActionsAreReadAndTheirPathsComeBack()
    {
        // linked, play and confirm carry the id; open and close carry none and read back
        // Guid.Empty.
        foreach ((string json, string action, Guid expected) in new[]
        {
            (WithId("elmeza.accounts.linked"), "linked", Id), (WithId("elmeza.accounts.play"), "play", Id),
            (WithId("elmeza.accounts.confirm"), "confirm", Id),
            (Message("elmeza.accounts.open"), "open", Guid.Empty), (Message("elmeza.accounts.close"), "close", Guid.Empty)
        })
        {
            Assert.True(AccountGroupProtocol.TryRead(Source, json, Panel, out string read, out Guid id));
            Assert.Equal((action, expected), (read, id));
        }
        Assert.False(AccountGroupProtocol.TryRead(Source, Message("elmeza.accounts.close", ",\"x\":1"), Panel, out string refused, out _));
        // A refused message gives an empty action string.
        Assert.Equal("", refused);

        Assert.True(AccountGroupProtocol.IsReturnPath(AccountGroupProtocol.CentralPath));
        Assert.True(AccountGroupProtocol.IsReturnPath(AccountGroupProtocol.ConfirmationPath(Id)));
        Assert.True(AccountGroupProtocol.IsReturnPath(AccountGroupProtocol.PlayPath(Id)));
        // A return path must match exactly: a trailing slash is refused, and so is a confirmation
        // path for Guid.Empty.
        Assert.False(AccountGroupProtocol.IsReturnPath(AccountGroupProtocol.PlayPath(Id) + "/"));
        Assert.False(AccountGroupProtocol.IsReturnPath(AccountGroupProtocol.ConfirmationPath(Guid.Empty)));
    }
}
