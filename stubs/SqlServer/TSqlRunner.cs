// Stand-in for Microsoft SQL Server: IF, BEGIN...END, DECLARE, SET, SELECT @v =, EXEC, RETURN, CREATE PROCEDURE, BACKUP, RESTORE; the rest on SQLite.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal sealed class TSqlRunner
    {
        /// <summary>Tokens: s(tring), q(uoted name), v(ariable), w(ord), p(unctuation); blanks and comments skipped.</summary>
        private static readonly Regex TokenPattern = new Regex(@"\s+|--[^\n]*|/\*.*?(\*/|$)|(?<s>N?'([^']|'')*'?)|\[(?<q>[^\]]*)\]?|""(?<q>[^""]*)""?|(?<v>@[\w@#$]*)|(?<w>[\w#][\w@#$]*)|(?<p>.)",
            RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
        private const string StatementWords = " SELECT INSERT UPDATE DELETE SET DECLARE EXEC EXECUTE IF BEGIN RETURN CREATE DROP ALTER BACKUP RESTORE ";
        public readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly SqlEngine engine;
        private readonly TdsResponse response;
        private readonly string sql;
        private readonly List<TSqlToken> tokens = new List<TSqlToken>();
        private readonly List<string> parameters = new List<string>();
        private bool returned;
        public int Status;

        public TSqlRunner(SqlEngine engine, TdsResponse response, string sql)
        {
            this.engine = engine;
            this.response = response;
            this.sql = sql;
            Tokenize();
        }

        public void Run()
        {
            RunRange(0, tokens.Count);
        }

        /// <summary>Calls a stored procedure; arguments are named, or positional where the name is null (no defaults).</summary>
        public static TSqlRunner Call(SqlEngine engine, TdsResponse response, string name, List<string> names, List<object> values)
        {
            string definition = engine.Procedure(name, null);
            if (definition == null)
            {
                throw new Exception(String.Format("Could not find stored procedure '{0}'.", name));
            }
            TSqlRunner body = new TSqlRunner(engine, response, definition);
            int bodyStart = body.Find(3, body.tokens.Count, "AS");
            foreach (int[] item in body.Split(3, bodyStart))
            {
                string parameter = body.tokens[item[0]].Text;
                int count = body.parameters.Count;
                int index = names.FindIndex(delegate(string given) { return String.Equals(given, parameter, StringComparison.OrdinalIgnoreCase); });
                index = index < 0 && count < names.Count && names[count] == null ? count : index;
                // Every parameter the definition declares must be passed by name or by position,
                // unlike SQL Server, where a parameter declared with a default value may be left
                // out.
                if (index < 0)
                {
                    throw new Exception(String.Format("Procedure or function '{0}' expects parameter '{1}', which was not supplied.", name, parameter));
                }
                body.Variables[parameter] = values[index];
                body.parameters.Add(parameter);
            }
            body.RunRange(bodyStart + 1, body.tokens.Count);
            return body;
        }

        /// <summary>The name given, else the i-th parameter's.</summary>
        public string NameOf(string name, int i)
        {
            return name ?? (i < parameters.Count ? parameters[i] : String.Empty);
        }

        public object ValueOf(string name)
        {
            object value;
            Variables.TryGetValue(name, out value);
            return value;
        }

        private void RunRange(int from, int to)
        {
            while (from < to && !returned)
            {
                int end = Text(from) == ";" ? from + 1 : StatementEnd(from, to);
                Run(from, end);
                from = end;
            }
        }

        private void Run(int p, int e)
        {
            string word = Word(p);
            if (word == "BEGIN")
            {
                RunRange(p + 1, Word(e - 1) == "END" ? e - 1 : e);
            }
            else if (word == "IF")
            {
                int condition = Scan(p, e);
                int then = StatementEnd(condition, e);
                int otherwise = ElseAt(then, e);
                if (Equals(engine.Query(String.Format("SELECT CASE WHEN {0} THEN 1 END", Translate(p + 1, condition)), Variables).Rows[0][0], 1L))
                {
                    RunRange(condition, then);
                }
                else if (otherwise > 0)
                {
                    RunRange(otherwise + 1, e);
                }
            }
            else if (word == "DECLARE")
            {
                foreach (int[] item in Split(p + 1, e))
                {
                    int equals = Find(item[0], item[1], "=");
                    Variables[tokens[item[0]].Text] = equals < 0 ? null : Evaluate(equals + 1, item[1]);
                }
            }
            else if ((word == "SELECT" || word == "SET") && tokens[p + 1].Kind == 'v' && Text(p + 2) == "=")
            {
                SelectInto(p, e);
            }
            else if (word == "EXEC" || word == "EXECUTE")
            {
                Exec(p, e);
            }
            else if (word == "RETURN")
            {
                Status = Convert.ToInt32(e > p + 1 ? Evaluate(p + 1, e) : null);
                returned = true;
            }
            else if (word == "CREATE" && Word(p + 1).StartsWith("PROC"))
            {
                // Creating a procedure under a name that already exists replaces it silently,
                // unlike SQL Server, which fails because the object already exists; the body is
                // not parsed until the procedure is called.
                engine.Procedure(tokens[p + 2].Text, sql.Substring(tokens[p].Start));
            }
            else if (word == "BACKUP" || word == "RESTORE")
            {
                // Only the value after DISK = is used: the database name and any WITH options are
                // ignored, since the engine holds a single file, whereas SQL Server acts on the
                // named database and honours its options.
                int disk = Find(p, e, "DISK") + 2;
                engine.Copy(Convert.ToString(Evaluate(disk, disk + 1)), word == "RESTORE");
            }
            else if (word.Length > 0 && word != "SET")
            {
                // Queries and IF conditions run on SQLite as written apart from Translate's
                // changes, so text comparisons follow SQLite's case-sensitive default instead of
                // the case-insensitive collations SQL Server usually uses.
                QueryResult result = engine.Query(Translate(p, e), Variables);
                if (result.Names.Length > 0)
                {
                    response.ResultSet(result);
                }
                else if (word == "INSERT" || word == "UPDATE" || word == "DELETE")
                {
                    response.Done(0x11, 0xC3, result.Affected);
                }
            }
        }

        /// <summary>SET @a = x or SELECT @a = x, @b = y [FROM ...]: the variables take the first row's values.</summary>
        private void SelectInto(int p, int e)
        {
            int from = Find(p + 1, e, "FROM");
            from = from < 0 ? e : from;
            List<int[]> items = Split(p + 1, from);
            List<string> columns = new List<string>();
            foreach (int[] item in items)
            {
                columns.Add(Translate(item[0] + 2, item[1]));
            }
            // SET @v = (SELECT ...) over several rows takes the first row, as SQLite does for a
            // scalar subquery, where SQL Server raises an error.
            QueryResult result = engine.Query(String.Format("SELECT {0} {1}", String.Join(", ", columns), Translate(from, e)), Variables);
            for (int i = 0; i < items.Count && result.Rows.Count > 0; i++)
            {
                // Only the first row's values are assigned, whereas SQL Server's SELECT @v = ...
                // leaves each variable with the value from the last row returned.
                Variables[tokens[items[i][0]].Text] = result.Rows[0][i];
            }
        }

        /// <summary>EXEC name [@p =] value [OUTPUT], ...</summary>
        private void Exec(int p, int e)
        {
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            List<string> targets = new List<string>();
            foreach (int[] item in Split(p + 2, e))
            {
                bool named = tokens[item[0]].Kind == 'v' && Text(item[0] + 1) == "=";
                bool output = Word(item[1] - 1).StartsWith("OUT");
                int a = item[0] + (named ? 2 : 0);
                names.Add(named ? tokens[item[0]].Text : null);
                values.Add(Evaluate(a, item[1] - (output ? 1 : 0)));
                targets.Add(output && tokens[a].Kind == 'v' ? tokens[a].Text : null);
            }
            // The token after EXEC is always taken as the procedure's name, so the EXEC @status =
            // name form, which SQL Server uses to capture the RETURN value, is not handled.
            TSqlRunner body = Call(engine, response, tokens[p + 1].Text, names, values);
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i] != null)
                {
                    Variables[targets[i]] = body.ValueOf(body.NameOf(names[i], i));
                }
            }
        }

        private object Evaluate(int from, int to)
        {
            if (to - from == 1 && tokens[from].Kind == 'v')
            {
                return ValueOf(tokens[from].Text);
            }
            QueryResult result = engine.Query("SELECT " + Translate(from, to), Variables);
            return result.Rows.Count == 0 ? null : result.Rows[0][0];
        }

        /// <summary>The tokens' text as SQLite takes it: N'..' as '..', (max) as (-1).</summary>
        private string Translate(int from, int to)
        {
            if (from >= to)
            {
                return String.Empty;
            }
            StringBuilder text = new StringBuilder();
            int last = tokens[from].Start;
            for (int i = from; i < to; i++)
            {
                TSqlToken token = tokens[i];
                string replacement = token.Kind == 's' && token.Text[0] != '\'' ? token.Text.Substring(1) : Word(i) == "MAX" && Text(i - 1) == "(" && Text(i + 1) == ")" ? "-1" : null;
                if (replacement != null)
                {
                    text.Append(sql, last, token.Start - last).Append(replacement);
                    last = token.End;
                }
            }
            return text.Append(sql, last, tokens[to - 1].End - last).ToString();
        }

        /// <summary>The end of the statement at p: IF/ELSE and BEGIN...END whole, CREATE PROCEDURE to the end.</summary>
        private int StatementEnd(int p, int end)
        {
            string first = Word(p);
            if (first == "CREATE" && Word(p + 1).StartsWith("PROC"))
            {
                return end;
            }
            if (first == "BEGIN")
            {
                int q = p + 1;
                while (q < end && Word(q) != "END")
                {
                    q = Text(q) == ";" ? q + 1 : StatementEnd(q, end);
                }
                return Math.Min(q + 1, end);
            }
            int next = Scan(p, end);
            if (first != "IF")
            {
                return next;
            }
            int then = StatementEnd(next, end);
            int otherwise = ElseAt(then, end);
            return otherwise < 0 ? then : StatementEnd(otherwise + 1, end);
        }

        /// <summary>The end of a plain statement (or an IF's condition) at p: ;, END, ELSE or the next statement.</summary>
        private int Scan(int p, int end)
        {
            string first = Word(p);
            int depth = 0;
            int cases = 0;
            bool sawSet = first != "UPDATE";
            for (int i = p + 1; i < end; i++)
            {
                string word = Word(i);
                depth += Nesting(i);
                if (Text(i) == ";")
                {
                    return i;
                }
                if (depth > 0)
                {
                    continue;
                }
                if (word == "CASE")
                {
                    cases++;
                }
                else if (cases > 0 && (word == "END" || word == "ELSE"))
                {
                    cases -= word == "END" ? 1 : 0;
                }
                else if (word == "SET" && !sawSet)
                {
                    sawSet = true;
                }
                else if (word == "END" || word == "ELSE" || (StatementWords.Contains(" " + word + " ")
                    && (word != "SELECT" || (first != "INSERT" && first != "CREATE" && Word(i - 1) != "UNION" && Word(i - 1) != "ALL"))
                    && ((word != "IF" && word != "DROP" && word != "ALTER") || (first != "DROP" && first != "CREATE" && first != "ALTER"))))
                {
                    return i;
                }
            }
            return end;
        }

        /// <summary>The ELSE after the statement ending at i, or -1.</summary>
        private int ElseAt(int i, int end)
        {
            while (Text(i) == ";")
            {
                i++;
            }
            return i < end && Word(i) == "ELSE" ? i : -1;
        }

        private string Word(int i)
        {
            return i >= 0 && i < tokens.Count && tokens[i].Kind == 'w' ? tokens[i].Text.ToUpperInvariant() : String.Empty;
        }

        private string Text(int i)
        {
            return i >= 0 && i < tokens.Count ? tokens[i].Text : String.Empty;
        }

        private int Nesting(int i)
        {
            return Text(i) == "(" ? 1 : Text(i) == ")" ? -1 : 0;
        }

        private int Find(int from, int to, string text)
        {
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                if (depth == 0 && (Word(i) == text || (tokens[i].Kind == 'p' && Text(i) == text)))
                {
                    return i;
                }
                depth += Nesting(i);
            }
            return -1;
        }

        /// <summary>The comma-separated items outside parentheses as [start, end).</summary>
        private List<int[]> Split(int from, int to)
        {
            List<int[]> items = new List<int[]>();
            int depth = 0;
            int start = from;
            for (int i = from; i <= to && from < to; i++)
            {
                if (i == to || (depth == 0 && Text(i) == ","))
                {
                    items.Add(new int[] { start, i });
                    start = i + 1;
                }
                depth += Nesting(i);
            }
            return items;
        }

        private void Tokenize()
        {
            foreach (Match match in TokenPattern.Matches(sql))
            {
                foreach (string kind in new string[] { "s", "q", "v", "w", "p" })
                {
                    if (match.Groups[kind].Success)
                    {
                        tokens.Add(new TSqlToken(match, kind));
                    }
                }
            }
        }
    }

    internal sealed class TSqlToken
    {
        public readonly char Kind;
        public readonly string Text;
        public readonly int Start;
        public readonly int End;

        public TSqlToken(Match match, string kind)
        {
            Kind = kind[0];
            Text = match.Groups[kind].Value;
            Start = match.Index;
            End = match.Index + match.Length;
        }
    }
}
