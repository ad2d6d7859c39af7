/*
 * Checks that WindowDisplayProtocol.TryRead accepts version 1 "elmeza.window.display" messages
 * from a page on the panel's origin, and refuses an unlisted size, a sender on another port and an
 * extra member.
 */
using Elmeza.Launcher;

namespace Elmeza.Tests;

public class WindowDisplayProtocolTests
{
    private static readonly Uri Panel = new("http://localhost:3002");
    /// <summary>
    /// This page sits on the panel's host and port, so it counts as the panel's own origin.
    /// </summary>
    private const string Source = "http://localhost:3002/jogo";

    /// <summary>
    /// Fixes the panel and default source so each case varies only the JSON, or the sender when one
    /// is given.
    /// </summary>
    private static bool Read(string json, out WindowDisplayCommand command, string source = Source) =>
        WindowDisplayProtocol.TryRead(source, json, Panel, out command);

    [Fact]
    public void DisplayCommandsAreRead()
    {
        Assert.True(Read("{\"kind\":\"elmeza.window.display\",\"version\":1,\"action\":\"fullscreen\"}", out var fullscreen));
        Assert.Equal(new WindowDisplayCommand("fullscreen"), fullscreen);
        Assert.True(Read("{\"kind\":\"elmeza.window.display\",\"version\":1,\"action\":\"windowed\"}", out var windowed));
        Assert.Equal("windowed", windowed.Action);
        Assert.True(Read("{\"kind\":\"elmeza.window.display\",\"version\":1,\"action\":\"resolution\",\"width\":1920,\"height\":1080}", out var resolution));
        Assert.Equal(new WindowDisplayCommand("resolution", new WindowResolution(1920, 1080)), resolution);
    }

    [Fact]
    public void UnlistedSizesOtherOriginsAndExtraMembersAreRefused()
    {
        Assert.False(Read("{\"kind\":\"elmeza.window.display\",\"version\":1,\"action\":\"resolution\",\"width\":1000,\"height\":700}", out _));
        // Only the port differs from Source, so the port takes part in the origin check.
        Assert.False(Read("{\"kind\":\"elmeza.window.display\",\"version\":1,\"action\":\"fullscreen\"}", out _, "http://localhost:3003/jogo"));
        // A width is refused when the action is fullscreen.
        Assert.False(Read("{\"kind\":\"elmeza.window.display\",\"version\":1,\"action\":\"fullscreen\",\"width\":1920}", out _));
    }
}
