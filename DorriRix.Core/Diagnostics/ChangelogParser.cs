namespace DorriRix.Core.Diagnostics;

/// <summary>
/// Changelog-style version notes: each release starts with a <c>## [x.y.z] - date</c>
/// heading and lists short change lines. Only lines starting with <c>- </c> become changes;
/// section headings (<c>### Changed</c>, …) are carried into the <c>[…]</c> prefix.
/// </summary>
public readonly record struct ChangelogEntry(
    string Version,
    string Date,
    IReadOnlyList<string> Lines)
{
    public string Title => Date.Length == 0 ? Version : $"{Version} · {Date}";

    public string Body => string.Join(Environment.NewLine, Lines);
}

public static class ChangelogParser
{
    private const string VersionPrefix = "## [";

    /// <returns>At most <paramref name="maxEntries"/>, in file order.</returns>
    public static IReadOnlyList<ChangelogEntry> Parse(string? markdown, int maxEntries = 20)
    {
        // Empty input or a non-positive limit gives an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(markdown) || maxEntries <= 0)
            return Array.Empty<ChangelogEntry>();

        var entries = new List<ChangelogEntry>();
        string version = "";
        string date = "";
        string section = "";
        var lines = new List<string>();
        var current = new System.Text.StringBuilder();

        void Flush()
        {
            // Flush adds only a bullet that has text, so empty accumulators never become lines.
            if (current.Length <= 0) return;
            lines.Add(current.ToString());
            current.Clear();
        }

        void Close()
        {
            Flush();
            // A release heading with no bullet lines is dropped rather than kept as an empty
            // entry.
            if (version.Length > 0 && lines.Count > 0)
                entries.Add(new ChangelogEntry(version, date, lines.ToArray()));
            lines.Clear();
            section = "";
        }

        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.TrimEnd('\r');

            if (line.StartsWith(VersionPrefix, StringComparison.Ordinal))
            {
                Close();
                // The check runs after Close, so the entry just finished still counts, and parsing
                // stops at the next heading once maxEntries are stored; clearing version keeps the
                // final Close from adding anything.
                if (entries.Count >= maxEntries)
                {
                    version = "";
                    break;
                }

                (version, date) = ReadHeading(line);
                continue;
            }

            // Text before the first release heading, such as a file title, is ignored.
            if (version.Length == 0) continue;

            if (line.StartsWith("###", StringComparison.Ordinal))
            {
                Flush();
                section = Clean(line.TrimStart('#').Trim());
                continue;
            }

            var bullet = line.TrimStart();
            if (bullet.StartsWith("- ", StringComparison.Ordinal))
            {
                Flush();
                var text = Clean(bullet[2..]);
                current.Append(section.Length == 0 ? "· " + text : "[" + section + "] " + text);
                continue;
            }

            // A wrapped continuation joins the bullet being built.
            if (current.Length > 0 && bullet.Length > 0)
                current.Append(' ').Append(Clean(bullet));
        }

        Close();
        return entries;
    }

    private static (string Version, string Date) ReadHeading(string line)
    {
        int open = line.IndexOf('[');
        int close = line.IndexOf(']', open + 1);
        // A heading with no brackets gives an empty version, so its lines are skipped until the
        // next valid heading.
        if (open < 0 || close < 0) return ("", "");

        string version = line[(open + 1)..close].Trim();
        // Everything after `]` decorates the version, most often " - 2026-07-06"; it is kept
        // as the date after a leading '-' is stripped.
        string date = line[(close + 1)..].Trim().TrimStart('-').Trim();
        return (version, date);
    }

    /// <summary>Markdown emphasis/code markers are noise in a plain-text notice.</summary>
    private static string Clean(string text) =>
        text.Replace("**", "", StringComparison.Ordinal)
            .Replace("`", "", StringComparison.Ordinal)
            .Trim();
}
