// Stand-in for Microsoft SQL Server: T-SQL tokens (quotes, brackets and comments respected).
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>One token; Kind is w(ord), q(uoted name), v(ariable), s(tring), n(umber) or p(unctuation).</summary>
    internal sealed class TSqlToken
    {
        public readonly char Kind;
        public readonly string Text;
        public readonly int Start;
        public readonly int End;

        private TSqlToken(char kind, string text, int start, int end)
        {
            Kind = kind;
            Text = text;
            Start = start;
            End = end;
        }

        public static List<TSqlToken> Split(string sql)
        {
            List<TSqlToken> tokens = new List<TSqlToken>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
                int start = i;
                char kind = 'p';
                if (Char.IsWhiteSpace(c) || (c == '-' && next == '-') || (c == '/' && next == '*'))
                {
                    int close = c == '-' ? sql.IndexOf('\n', i) : c == '/' ? sql.IndexOf("*/", i + 2, StringComparison.Ordinal) : i;
                    i = close < 0 ? sql.Length : close + (c == '/' ? 2 : 1);
                    continue;
                }
                if (c == '\'' || ((c == 'N' || c == 'n') && next == '\''))
                {
                    i = sql.IndexOf('\'', i) + 1;
                    while (i < sql.Length && (sql[i] != '\'' || (i + 1 < sql.Length && sql[i + 1] == '\'')))
                    {
                        i += sql[i] == '\'' ? 2 : 1;
                    }
                    i = Math.Min(i + 1, sql.Length);
                    kind = 's';
                }
                else if (c == '[' || c == '"')
                {
                    int close = sql.IndexOf(c == '[' ? ']' : '"', i + 1);
                    i = close < 0 ? sql.Length : close + 1;
                    kind = 'q';
                }
                else if (c == '@' || c == '_' || c == '#' || Char.IsLetter(c))
                {
                    for (i++; i < sql.Length && (Char.IsLetterOrDigit(sql[i]) || "_@#$".IndexOf(sql[i]) >= 0); i++)
                    {
                    }
                    kind = c == '@' ? 'v' : 'w';
                }
                else if (Char.IsDigit(c) || (c == '.' && Char.IsDigit(next)))
                {
                    for (i++; i < sql.Length && (Char.IsLetterOrDigit(sql[i]) || sql[i] == '.'); i++)
                    {
                    }
                    kind = 'n';
                }
                else
                {
                    i += "<>!".IndexOf(c) >= 0 && "<>=".IndexOf(next) >= 0 ? 2 : 1;
                }
                string text = sql.Substring(start, i - start);
                tokens.Add(new TSqlToken(kind, kind == 'q' ? text.Substring(1).TrimEnd(']', '"') : text, start, i));
            }
            return tokens;
        }
    }
}
