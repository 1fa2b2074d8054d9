// Part of the Microsoft.Data.SqlClient stand-in: turns the program's T-SQL into PostgreSQL, outside
// string literals, one rule after another in the order listed in shared/stand-ins.md. Public so that
// tests can reach it (InternalsVisibleTo would clash with the Polyfill source package of both sides).
using System.Text.RegularExpressions;

namespace Microsoft.Data.SqlClient;

public static class TSqlRewriter
{
    private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    public static string Rewrite(string sql)
    {
        // String literals become \u0001n\u0002 so that no rule reaches into them.
        var lits = new List<string>();
        var s = Regex.Replace(sql, "'(?:[^']|'')*'", m => { lits.Add(m.Value); return "\u0001" + (lits.Count - 1) + "\u0002"; });
        s = R(s, @"\bWITH\s*\(\s*NOLOCK\s*\)", "");
        s = R(s, @"\bSET\s+NOCOUNT\s+ON\s*;", "");
        s = R(s, @"\bSET\s+TRANSACTION\s+ISOLATION\s+LEVEL\b[^;]*;", "");
        s = R(s, @"\bIF\s+OBJECT_ID\s*\(\s*N?\u0001\d+\u0002\s*\)\s*IS\s+NOT\s+NULL\s+DROP\s+TABLE\s+#(\w+)\s*;", "DROP TABLE IF EXISTS tmp_$1;");
        s = R(s, @"(?<=^|;)(\s*)(SELECT\b[^;]*?)\s+INTO\s+#(\w+)\b", "$1CREATE TEMP TABLE tmp_$3 AS $2");
        s = R(s, @"\bCREATE\s+CLUSTERED\s+INDEX\b", "CREATE INDEX");
        s = R(s, @"#(\w+)", "tmp_$1");
        s = Each(s, @"\bSELECT(\s+DISTINCT)?\s+TOP\s*(?:\(\s*(@?\w+)\s*\)|(\d+))", (m, end) =>
        {
            var body = s.Substring(m.Index + m.Length, end - m.Index - m.Length);
            var kept = body.TrimEnd();
            return (end, "SELECT" + m.Groups[1].Value + kept + " LIMIT " + m.Groups[2].Value + m.Groups[3].Value + body.Substring(kept.Length));
        });
        s = Each(s, @"\bOUTER\s+APPLY\s*\(", (m, end) =>
        {
            var alias = Regex.Match(s.Substring(end + 1), @"^\s*(?:AS\s+)?\w+", O);
            var after = end + 1 + alias.Length;
            return (after, "LEFT JOIN LATERAL (" + s.Substring(m.Index + m.Length, after - m.Index - m.Length) + " ON TRUE");
        });
        s = R(s, @"\bISNULL\s*\(", "COALESCE(");
        s = R(s, @"\bDATEADD\s*\(\s*(\w+)\s*,", "dateadd('$1',");
        s = Each(s, @"\bCONVERT\s*\(\s*(n?varchar\s*\(\s*\d+\s*\))\s*,", (m, end) =>
            (end + 1, "CAST(" + s.Substring(m.Index + m.Length, end - m.Index - m.Length).Trim() + " AS " + m.Groups[1].Value + ")"));
        s = R(s, @"\bnvarchar\b", "varchar");
        s = R(s, @"\bN(?=\u0001)", "");
        s = Regex.Replace(s, @"\[((?:[^\]]|\]\])*)\]", m => "\"" + m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"") + "\"");
        s = R(s, @"(""(?:[^""]|"""")*"")\.(?:sys|dbo)\.", "$1.");
        s = R(s, @"(?<![\w"".])dbo\.", "");
        return Regex.Replace(s, "\u0001(\\d+)\u0002", m => lits[int.Parse(m.Groups[1].Value)]);

        // Rewrites each match of the pattern: the callback gets the match and the index of the
        // parenthesis closing it (or of `;` / the end), returns where its replacement ends and the text.
        string Each(string text, string pattern, Func<Match, int, (int Upto, string With)> rewrite)
        {
            s = text;
            for (var m = Regex.Match(s, pattern, O); m.Success; m = Regex.Match(s, pattern, O))
            {
                var (upto, with) = rewrite(m, End(s, m.Index + m.Length));
                s = s.Substring(0, m.Index) + with + s.Substring(upto);
            }
            return s;
        }
    }

    private static string R(string s, string pattern, string with) => Regex.Replace(s, pattern, with, O);

    // First `)` not opened after `from`, or `;` at that level, or the end of the text.
    private static int End(string s, int from)
    {
        for (int i = from, depth = 0; i < s.Length; i++)
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && depth-- == 0 || s[i] == ';' && depth == 0) return i;
        return s.Length;
    }
}
