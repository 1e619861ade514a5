// Stand-in helper for Unity's text measuring (used by UnityEngine.UI.Text and TMPro): lays text out from its length and size, without a real font.
// A character is fontSize x 0.5 wide (plus any character spacing), a line fontSize x 1.2 high (plus any line spacing);
// lines break at '\n' and, when wrapping, between words to fit a width.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.UI
{
    internal sealed class TextLayout
    {
        internal struct Glyph { public char c; public int source; public int link; }
        internal struct Link { public string id; public int first; public int length; public int textFirst; }
        internal struct Line { public int first; public int count; public float width; }

        internal readonly List<Glyph> glyphs = new List<Glyph>();
        internal readonly List<Link> links = new List<Link>();
        internal readonly List<Line> lines = new List<Line>();
        internal float charWidth, lineHeight, width, height;

        internal const float WidthPerSize = 0.5f;
        internal const float HeightPerSize = 1.2f;

        // Reads text into visible characters: rich text tags are dropped (<br> gives a line break, <sprite> one character, <link> a link).
        internal static List<Glyph> Parse(string text, bool richText, List<Link> links)
        {
            var list = new List<Glyph>();
            if (string.IsNullOrEmpty(text)) return list;
            int open = -1;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\r') continue;
                if (richText && c == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i + 1)
                    {
                        string tag = text.Substring(i + 1, end - i - 1).Trim();
                        string low = tag.ToLowerInvariant();
                        bool isTag = char.IsLetter(low[0]) || low[0] == '/' || low[0] == '#';
                        if (isTag && tag.IndexOf('<') < 0)
                        {
                            if (low == "br") list.Add(new Glyph { c = '\n', source = i, link = -1 });
                            else if (low.StartsWith("sprite")) list.Add(new Glyph { c = '\uFFFC', source = i, link = open });
                            else if (low.StartsWith("link") && links != null)
                            {
                                string id = "";
                                int eq = tag.IndexOf('=');
                                if (eq >= 0) id = tag.Substring(eq + 1).Trim().Trim('"', '\'');
                                links.Add(new Link { id = id, first = list.Count, length = 0, textFirst = end + 1 });
                                open = links.Count - 1;
                            }
                            else if (low == "/link" && open >= 0)
                            {
                                var l = links[open]; l.length = list.Count - l.first; links[open] = l;
                                open = -1;
                            }
                            i = end;
                            continue;
                        }
                    }
                }
                list.Add(new Glyph { c = c, source = i, link = open });
            }
            if (open >= 0 && links != null) { var l = links[open]; l.length = list.Count - l.first; links[open] = l; }
            return list;
        }

        // Lays the text out at a size; maxWidth <= 0 or wrap off means lines break only at '\n'.
        internal static TextLayout Make(string text, bool richText, float fontSize, float characterSpacing, float lineSpacing, float maxWidth, bool wrap)
        {
            var t = new TextLayout();
            t.glyphs.AddRange(Parse(text, richText, t.links));
            t.charWidth = Mathf.Max(0f, fontSize * WidthPerSize + fontSize * characterSpacing / 100f);
            t.lineHeight = Mathf.Max(0f, fontSize * HeightPerSize + fontSize * lineSpacing / 100f);
            bool limit = wrap && maxWidth > 0f && t.charWidth > 0f;
            int perLine = limit ? Mathf.Max(1, Mathf.FloorToInt((maxWidth + 0.001f) / t.charWidth)) : int.MaxValue;

            int start = 0;
            for (int i = 0; i <= t.glyphs.Count; i++)
            {
                if (i < t.glyphs.Count && t.glyphs[i].c != '\n') continue;
                t.Paragraph(start, i, perLine);
                start = i + 1;
            }
            if (t.lines.Count == 0) t.lines.Add(new Line { first = 0, count = 0, width = 0f });
            foreach (var l in t.lines) t.width = Mathf.Max(t.width, l.width);
            t.height = t.glyphs.Count == 0 ? 0f : t.lines.Count * t.lineHeight;
            return t;
        }

        // Breaks the characters from..to (a paragraph) into lines of at most perLine characters, between words where it can.
        private void Paragraph(int from, int to, int perLine)
        {
            int s = from;
            while (true)
            {
                int n = to - s;
                if (n <= perLine)
                {
                    AddLine(s, n);
                    return;
                }
                // the last space that lets the line fit
                int cut = -1;
                for (int i = s + perLine; i > s; i--) if (i < to && glyphs[i].c == ' ') { cut = i; break; }
                if (cut < 0) { AddLine(s, perLine); s += perLine; }
                else
                {
                    AddLine(s, cut - s);
                    s = cut;
                    while (s < to && glyphs[s].c == ' ') s++;
                }
                if (s >= to) return;
            }
        }

        private void AddLine(int first, int count)
        {
            int shown = count;
            while (shown > 0 && glyphs[first + shown - 1].c == ' ') shown--;
            lines.Add(new Line { first = first, count = count, width = shown * charWidth });
        }

        // The visible text (tags dropped).
        internal string Plain()
        {
            var sb = new StringBuilder(glyphs.Count);
            foreach (var g in glyphs) sb.Append(g.c);
            return sb.ToString();
        }

        // Characters counted as visible (not spaces or line breaks).
        internal static bool Visible(char c) => !char.IsWhiteSpace(c) && c != '\u200B';
    }
}
