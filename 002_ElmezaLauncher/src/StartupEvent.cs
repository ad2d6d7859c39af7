/*
 * Records for the news feed: its events, and each event's titled sections with an optional table.
 */
namespace Elmeza.Launcher;

public sealed record StartupEventTable(string[] Columns, string[][] Rows);
public sealed record StartupEventSection(string Title, string[] Paragraphs, string[] Bullets, StartupEventTable? Table);
public sealed record StartupEvent(string Slug, string Title, StartupEventSection[] Sections);
public sealed record StartupEventFeed(StartupEvent[] Events);
