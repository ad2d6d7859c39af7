/*
 * Records for a startup event's titled sections, with an optional table.
 */
namespace Elmeza.Launcher;

public sealed record StartupEventTable(string[] Columns, string[][] Rows);
public sealed record StartupEventSection(string Title, string[] Paragraphs, string[] Bullets, StartupEventTable? Table);
