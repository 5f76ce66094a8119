/*
 * Colours SQL in a RichTextBox in passes: all text is reset to the default colour, then keywords,
 * single-quoted strings and -- comments are coloured in that order, and a later pass overwrites an
 * earlier one where ranges overlap. Matches are found by position in Text and coloured through
 * Select plus SelectionColor, so the caret is restored at the end. Every call recolours the whole
 * text.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace gardeto.addin.Ribbon.FormHelpers
{
    internal static class SqlSyntaxHighlighter
    {
        private static readonly Color ColorDefault = Color.FromArgb(44, 62, 80);
        private static readonly Color ColorKeyword = Color.FromArgb(41, 128, 185);
        private static readonly Color ColorString  = Color.FromArgb(211, 84, 0);
        private static readonly Color ColorComment = Color.DimGray;

        /// <summary>
        /// Two-word entries such as "GROUP BY" only match when the words are separated by exactly
        /// one space.
        /// </summary>
        private static readonly string[] Keywords = {
            "SELECT", "FROM", "WHERE", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS",
            "ON", "AS", "AND", "OR", "NOT", "IN", "IS", "NULL", "LIKE", "BETWEEN", "EXISTS",
            "INSERT", "INTO", "VALUES", "UPDATE", "SET", "DELETE", "CREATE", "TABLE", "DROP",
            "ALTER", "ADD", "COLUMN", "GROUP BY", "ORDER BY", "HAVING", "LIMIT", "OFFSET",
            "DISTINCT", "UNION", "ALL", "CASE", "WHEN", "THEN", "ELSE", "END", "WITH", "OVER",
            "PARTITION BY", "ASC", "DESC", "TOP", "RETURNING"
        };

        public static void Apply(RichTextBox rtb)
        {
            // Preserve the cursor position so typing doesn't jump on every keystroke.
            int savedStart = rtb.SelectionStart;
            string text    = rtb.Text;

            rtb.SuspendLayout();

            // Reset entire content to default color
            rtb.SelectAll();
            rtb.SelectionColor = ColorDefault;

            // Sort keywords longest-first
            var sortedKw = new List<string>(Keywords);
            sortedKw.Sort((a, b) => b.Length.CompareTo(a.Length));

            // Work against the uppercased copy for case-insensitive search but
            // apply color to ranges selected in the real RTB.
            string upper = text.ToUpperInvariant();

            // Highlight keywords
            foreach (var kw in sortedKw)
            {
                int idx = 0;
                // Positions found in the uppercased copy are used to index text and the box, so
                // the two are treated as aligned.
                while ((idx = upper.IndexOf(kw, idx, System.StringComparison.Ordinal)) >= 0)
                {
                    // Ensure it's a whole word (not part of a larger identifier)
                    bool startOk = idx == 0 || !char.IsLetterOrDigit(text[idx - 1]);
                    // E.g. "SELECTED" contains SELECT at 0, but the next character 'E' is a
                    // letter, so it stays uncoloured; underscores are not letters or digits, so
                    // FROM inside "MY_FROM" is coloured.
                    bool endOk   = idx + kw.Length >= text.Length || !char.IsLetterOrDigit(text[idx + kw.Length]);
                    if (startOk && endOk)
                    {
                        rtb.Select(idx, kw.Length);
                        rtb.SelectionColor = ColorKeyword;
                    }
                    // Skips the matched length whether or not the match was accepted as a whole
                    // word.
                    idx += kw.Length;
                }
            }

            // Highlight string literals ('...')
            int pos = 0;
            while (pos < text.Length)
            {
                if (text[pos] == '\'')
                {
                    int end = text.IndexOf('\'', pos + 1);
                    // An unclosed quote colours through to the end of the text; a '' escape simply
                    // shows as two adjacent literals.
                    if (end == -1) end = text.Length - 1;
                    int len = end - pos + 1;
                    rtb.Select(pos, len);
                    rtb.SelectionColor = ColorString;
                    pos = end + 1;
                }
                else pos++;
            }

            // Highlight line comments (-- to end of line)
            pos = 0;
            while (pos < text.Length - 1)
            {
                if (text[pos] == '-' && text[pos + 1] == '-')
                {
                    // The comment runs up to but not including the newline; dashes inside a string
                    // literal also start a comment here, overriding the string colour.
                    int end = text.IndexOf('\n', pos);
                    if (end == -1) end = text.Length;
                    rtb.Select(pos, end - pos);
                    rtb.SelectionColor = ColorComment;
                    pos = end;
                }
                else pos++;
            }

            // Restore cursor
            rtb.Select(savedStart, 0);
            // With a zero-length selection this sets the colour for newly typed text, so it
            // doesn't inherit the last colour applied above.
            rtb.SelectionColor = ColorDefault;
            rtb.SelectionLength = 0;

            rtb.ResumeLayout();
        }
    }
}
