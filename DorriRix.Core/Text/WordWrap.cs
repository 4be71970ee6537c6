/*
 * Breaks text into lines no wider than maxWidth by adding space-separated words greedily and
 * calling the supplied measure function on each candidate line.
 */
namespace DorriRix.Core.Text
{
    /// <summary>
    /// <c>TextBlock.Measure</c> 없이 쓰는 단어 단위 줄바꿈 (헤드리스·UI 공용).
    /// </summary>
    public static class WordWrap
    {
        public static IReadOnlyList<string> Lines(string text, double maxWidth, Func<string, double> measure)
        {
            ArgumentNullException.ThrowIfNull(text);
            ArgumentNullException.ThrowIfNull(measure);

            // Runs of spaces collapse, and empty or all-space text yields an empty list. Tabs and
            // newlines are not separators and stay inside words.
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var lines = new List<string>();
            var current = "";
            foreach (var w in words)
            {
                var candidate = current.Length == 0 ? w : current + " " + w;
                // The first word of a line is always accepted, so a word wider than maxWidth still
                // forms a line by itself.
                if (current.Length == 0 || measure(candidate) <= maxWidth)
                {
                    current = candidate;
                }
                else
                {
                    lines.Add(current);
                    current = w;
                }
            }

            if (current.Length > 0)
            {
                lines.Add(current);
            }

            return lines;
        }
    }
}
