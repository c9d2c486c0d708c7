using System.Collections.Generic;
using System.Text;

/// <summary>
/// Cuts a text into lines of at most a given display width, where a full-width character (above
/// U+00FF) counts 2 and any other 1.
/// </summary>
public static class TextWrapper
{
    public static List<string> Wrap(string text, int width)
    {
        List<string> lines = new List<string>();
        StringBuilder line = new StringBuilder();
        int lineWidth = 0;
        foreach (char c in text)
        {
            int charWidth = c > '\u00FF' ? 2 : 1;
            if (line.Length > 0 && lineWidth + charWidth > width)
            {
                lines.Add(line.ToString());
                line.Clear();
                lineWidth = 0;
            }
            line.Append(c);
            lineWidth += charWidth;
        }
        if (line.Length > 0)
            lines.Add(line.ToString());
        return lines;
    }
}
