using System.Text;
using Elmeza.Launcher;

namespace Elmeza.Tests;

public class StartupTests
{
    private const string Page = "https://launcher.elmeza.invalid/index.html";

    private static string Message(string command, string extra = "", string kind = "elmeza.startup", int version = 1) =>
        "{\"kind\":\"" + kind + "\",\"version\":" + version + ",\"command\":\"" + command + "\"" + extra + "}";

    [Fact]
    public void PageCommandsAreReadOnlyInTheirExactForm()
    {
        foreach (string command in new[] { "ready", "play", "update", "retry", "events-refresh", "event:festa-de-verao" })
        {
            Assert.True(StartupProtocol.TryRead(Page, Message(command), out string read));
            Assert.Equal(command, read);
        }
        Assert.False(StartupProtocol.TryRead("https://launcher.elmeza.invalid/other.html", Message("play"), out _));
        Assert.False(StartupProtocol.TryRead(Page, Message("play", ",\"x\":1"), out _));
        Assert.False(StartupProtocol.TryRead(Page, Message("play", kind: "elmeza.installer"), out _));
        Assert.False(StartupProtocol.TryRead(Page, Message("play", version: 2), out _));
        Assert.False(StartupProtocol.TryRead(Page, Message("install"), out _));
        Assert.False(StartupProtocol.TryRead(Page, Message("event:Festa"), out _));
        Assert.False(StartupProtocol.TryRead(Page, Message("play") + new string(' ', 240), out _));
    }

    [Fact]
    public void EventCommandsGiveTheirPath()
    {
        Assert.True(StartupEvents.TryEventPath("event:festa-2026", out string path));
        Assert.Equal("/events/festa-2026", path);
        Assert.False(StartupEvents.TryEventPath("event:festa--2026", out _));
        Assert.False(StartupEvents.TryEventPath("event:" + new string('a', 65), out _));
        Assert.False(StartupEvents.TryEventPath("play", out _));
    }

    private const string Feed = "{\"events\":[{\"slug\":\"festa\",\"title\":\"Festa\",\"sections\":[{\"title\":\"Quando\"," +
        "\"paragraphs\":[\"Sábado\"],\"bullets\":[\"Praça\"],\"table\":{\"columns\":[\"Dia\"],\"rows\":[[\"1\"]]}}]}," +
        "{\"slug\":\"torneio\",\"title\":\"Torneio\",\"sections\":[]}]}";

    // The local portal is fixed at localhost:3000, so these cases share one listener there.
    [Fact]
    public async Task NewsLoadFromTheLocalPortal()
    {
        using TestOrigin portal = new(3000);
        portal.Serve("/launcher/events.json", Encoding.UTF8.GetBytes(Feed));
        StartupEventFeed feed = await StartupEvents.LoadAsync(true, CancellationToken.None);
        Assert.Equal(new[] { "festa", "torneio" }, feed.Events.Select(item => item.Slug));
        Assert.Equal("Sábado", feed.Events[0].Sections[0].Paragraphs[0]);
        Assert.Equal("1", feed.Events[0].Sections[0].Table!.Rows[0][0]);

        portal.Serve("/launcher/events.json", Encoding.UTF8.GetBytes(Feed.Replace("torneio", "Torneio Final")));
        await Assert.ThrowsAsync<InvalidDataException>(() => StartupEvents.LoadAsync(true, CancellationToken.None));
        portal.Serve("/launcher/events.json", Encoding.UTF8.GetBytes(Feed), 503);
        await Assert.ThrowsAsync<InvalidDataException>(() => StartupEvents.LoadAsync(true, CancellationToken.None));
    }
}
