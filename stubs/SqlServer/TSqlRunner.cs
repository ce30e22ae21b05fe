// Stand-in for Microsoft SQL Server: the T-SQL the project sends, run on SQLite.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs a T-SQL batch or procedure: IF [NOT] EXISTS/ELSE, BEGIN...END, DECLARE, SET, SELECT @v = ..., EXEC, RETURN,
    /// CREATE/DROP PROCEDURE, BEGIN TRAN/COMMIT/ROLLBACK, BACKUP/RESTORE DATABASE; other statements go to SQLite with the variables bound.
    /// </summary>
    internal sealed class TSqlRunner
    {
        private const string StatementWords = " SELECT INSERT UPDATE DELETE SET DECLARE EXEC EXECUTE IF BEGIN RETURN CREATE DROP ALTER PRINT BACKUP RESTORE COMMIT ROLLBACK TRUNCATE USE WHILE ";
        private readonly SqlEngine engine;
        private readonly TdsSession session;
        private readonly TdsResponse response;
        private string sql;
        private List<TSqlToken> tokens;
        private Dictionary<string, object> variables;
        private bool returned;
        private object returnStatus;

        public TSqlRunner(SqlEngine engine, TdsSession session, TdsResponse response)
        {
            this.engine = engine;
            this.session = session;
            this.response = response;
        }

        public static Dictionary<string, object> NewVariables()
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The value of a name in a procedure's parameter list (null when absent).</summary>
        public static object Lookup(List<KeyValuePair<string, object>> values, string name)
        {
            foreach (KeyValuePair<string, object> pair in values)
            {
                if (String.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        public void RunBatch(string batch, Dictionary<string, object> batchVariables)
        {
            sql = batch;
            tokens = TSqlToken.Split(batch);
            variables = batchVariables;
            RunRange(0, tokens.Count);
        }

        /// <summary>Calls a stored procedure; arguments are named, or positional where the name is null. Gives back its parameters' final values.</summary>
        public List<KeyValuePair<string, object>> CallProcedure(string name, List<string> names, List<object> values, out int status)
        {
            string bare = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
            string definition = engine.ProcedureText(bare);
            if (definition == null)
            {
                throw new StandInException(String.Format("Could not find stored procedure '{0}'.", name));
            }
            TSqlRunner body = new TSqlRunner(engine, session, response);
            body.sql = definition;
            body.tokens = TSqlToken.Split(definition);
            body.variables = NewVariables();
            int nameStart = 0;
            while (body.Word(nameStart) != "PROC" && body.Word(nameStart) != "PROCEDURE")
            {
                nameStart++;
            }
            int from = body.NameEnd(nameStart + 1);
            int bodyStart = body.Find(from, body.tokens.Count, "AS");
            int to = bodyStart;
            if (body.Text(from) == "(" && body.Text(to - 1) == ")")
            {
                from++;
                to--;
            }
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            foreach (int[] item in body.Split(from, to))
            {
                string parameter = body.tokens[item[0]].Text;
                int index = names.FindIndex(delegate(string given) { return given != null && String.Equals(given, parameter, StringComparison.OrdinalIgnoreCase); });
                index = index < 0 && parameters.Count < names.Count && names[parameters.Count] == null ? parameters.Count : index;
                int equals = body.Find(item[0], item[1], "=");
                if (index < 0 && equals < 0)
                {
                    throw new StandInException(String.Format("Procedure or function '{0}' expects parameter '{1}', which was not supplied.", bare, parameter));
                }
                int end = body.Word(item[1] - 1) == "OUTPUT" || body.Word(item[1] - 1) == "OUT" || body.Word(item[1] - 1) == "READONLY" ? item[1] - 1 : item[1];
                body.variables[parameter] = index >= 0 ? values[index] : body.Evaluate(equals + 1, end);
                parameters.Add(new KeyValuePair<string, object>(parameter, null));
            }
            body.RunRange(bodyStart + 1, body.tokens.Count);
            for (int i = 0; i < parameters.Count; i++)
            {
                parameters[i] = new KeyValuePair<string, object>(parameters[i].Key, body.variables[parameters[i].Key]);
            }
            status = body.returnStatus == null ? 0 : Convert.ToInt32(body.returnStatus);
            return parameters;
        }

        #region Statements

        private void RunRange(int from, int to)
        {
            while (from < to && !returned)
            {
                if (Text(from) == ";")
                {
                    from++;
                    continue;
                }
                int end = StatementEnd(from, to);
                Run(from, end);
                from = end;
            }
        }

        private void Run(int p, int e)
        {
            string word = Word(p);
            if (word == "BEGIN" && !IsTran(p + 1))
            {
                RunRange(p + 1, Word(e - 1) == "END" ? e - 1 : e);
            }
            else if (word == "IF")
            {
                int condition = ConditionEnd(p + 1, e);
                int then = StatementEnd(condition, e);
                int otherwise = then;
                while (Text(otherwise) == ";")
                {
                    otherwise++;
                }
                if (Condition(p + 1, condition))
                {
                    RunRange(condition, then);
                }
                else if (otherwise < e && Word(otherwise) == "ELSE")
                {
                    RunRange(otherwise + 1, e);
                }
            }
            else if (word == "DECLARE")
            {
                foreach (int[] item in Split(p + 1, e))
                {
                    int equals = Find(item[0], item[1], "=");
                    variables[tokens[item[0]].Text] = equals < 0 ? null : Evaluate(equals + 1, item[1]);
                }
            }
            else if (word == "SET")
            {
                if (tokens[p + 1].Kind == 'v')
                {
                    variables[tokens[p + 1].Text] = Evaluate(p + 3, e);
                }
                else if (Word(p + 1) == "NOCOUNT" && session != null)
                {
                    session.NoCount = Word(p + 2) == "ON";
                }
            }
            else if (word == "SELECT" && tokens[p + 1].Kind == 'v' && Text(p + 2) == "=")
            {
                SelectInto(p, e);
            }
            else if (word == "EXEC" || word == "EXECUTE")
            {
                Exec(p, e);
            }
            else if (word == "RETURN")
            {
                returnStatus = e > p + 1 ? Evaluate(p + 1, e) : returnStatus;
                returned = true;
            }
            else if ((word == "CREATE" || word == "ALTER") && IsProcedure(p + 1))
            {
                engine.SaveProcedure(tokens[NameEnd(p + (Word(p + 1) == "OR" ? 4 : 2)) - 1].Text, sql.Substring(tokens[p].Start));
            }
            else if (word == "DROP" && IsProcedure(p + 1))
            {
                engine.DropProcedure(tokens[e - 1].Text);
            }
            else if ((word == "BEGIN" || word == "COMMIT" || word == "ROLLBACK") && session != null)
            {
                if (word == "BEGIN")
                {
                    session.BeginTransaction(response);
                }
                else
                {
                    session.EndTransaction(response, word == "COMMIT");
                }
            }
            else if (word == "BACKUP" || word == "RESTORE")
            {
                int disk = Find(p, e, "DISK") + 2;
                string path = Convert.ToString(Evaluate(disk, disk + 1));
                if (word == "BACKUP")
                {
                    engine.Backup(path);
                }
                else
                {
                    engine.Restore(path);
                }
            }
            else if (word != "USE" && word != "PRINT" && word != "SET" && word != "BEGIN" && word != "COMMIT" && word != "ROLLBACK" && !(word == "ALTER" && Word(p + 1) == "DATABASE"))
            {
                Execute(p, e);
            }
        }

        private void Execute(int p, int e)
        {
            List<string> used = new List<string>();
            QueryResult result = engine.Query(Translate(p, e, used), Bind(used));
            string verb = Word(p);
            if (result.Names.Length > 0)
            {
                response.ResultSet(result);
            }
            else if (verb == "INSERT" || verb == "UPDATE" || verb == "DELETE")
            {
                response.StatementDone(verb, result.Affected);
            }
        }

        /// <summary>SELECT @a = x, @b = y [FROM ...]: the variables take the first row's values.</summary>
        private void SelectInto(int p, int e)
        {
            int from = Find(p + 1, e, "FROM");
            from = from < 0 ? e : from;
            List<string> used = new List<string>();
            List<string> targets = new List<string>();
            StringBuilder select = new StringBuilder("SELECT ");
            foreach (int[] item in Split(p + 1, from))
            {
                select.Append(targets.Count == 0 ? String.Empty : ", ").Append(Translate(item[0] + 2, item[1], used));
                targets.Add(tokens[item[0]].Text);
            }
            select.Append(' ').Append(Translate(from, e, used));
            QueryResult result = engine.Query(select.ToString(), Bind(used));
            for (int i = 0; i < targets.Count && result.Rows.Count > 0; i++)
            {
                variables[targets[i]] = result.Rows[0][i];
            }
        }

        /// <summary>EXEC name [@p =] value [OUTPUT], ...</summary>
        private void Exec(int p, int e)
        {
            int nameEnd = NameEnd(p + 1);
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            List<string> targets = new List<string>();
            foreach (int[] item in Split(nameEnd, e))
            {
                bool named = tokens[item[0]].Kind == 'v' && Text(item[0] + 1) == "=";
                bool output = Word(item[1] - 1) == "OUTPUT" || Word(item[1] - 1) == "OUT";
                int a = item[0] + (named ? 2 : 0);
                names.Add(named ? tokens[item[0]].Text : null);
                values.Add(Evaluate(a, item[1] - (output ? 1 : 0)));
                targets.Add(output && tokens[a].Kind == 'v' ? tokens[a].Text : null);
            }
            int status;
            List<KeyValuePair<string, object>> results = CallProcedure(tokens[nameEnd - 1].Text, names, values, out status);
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i] != null)
                {
                    variables[targets[i]] = names[i] != null ? Lookup(results, names[i]) : i < results.Count ? results[i].Value : null;
                }
            }
        }

        #endregion

        #region Expressions and translation

        private object Evaluate(int from, int to)
        {
            if (to - from == 1 && tokens[from].Kind == 'v' && !tokens[from].Text.StartsWith("@@", StringComparison.Ordinal))
            {
                object value;
                return variables.TryGetValue(tokens[from].Text, out value) ? value : null;
            }
            List<string> used = new List<string>();
            QueryResult result = engine.Query("SELECT " + Translate(from, to, used), Bind(used));
            return result.Rows.Count == 0 ? null : result.Rows[0][0];
        }

        private bool Condition(int from, int to)
        {
            List<string> used = new List<string>();
            QueryResult result = engine.Query(String.Format("SELECT CASE WHEN {0} THEN 1 ELSE 0 END", Translate(from, to, used)), Bind(used));
            return Convert.ToInt64(result.Rows[0][0]) == 1;
        }

        private Dictionary<string, object> Bind(List<string> used)
        {
            Dictionary<string, object> bound = new Dictionary<string, object>();
            foreach (string name in used)
            {
                object value;
                bound[name] = variables.TryGetValue(name, out value) ? value : null;
            }
            return bound;
        }

        /// <summary>The statement as SQLite takes it: N'..' to '..', (max) to (-1), dbo. dropped, TOP n to LIMIT n, a few functions renamed.</summary>
        private string Translate(int from, int to, List<string> used)
        {
            StringBuilder text = new StringBuilder();
            string limit = null;
            for (int i = from; i < to; i++)
            {
                TSqlToken token = tokens[i];
                string word = Word(i);
                text.Append(i > from ? sql.Substring(tokens[i - 1].End, token.Start - tokens[i - 1].End) : String.Empty);
                if (token.Kind == 's' && token.Text[0] != '\'')
                {
                    text.Append(token.Text.Substring(1));
                }
                else if (token.Kind == 'v')
                {
                    string upper = token.Text.ToUpperInvariant();
                    text.Append(upper == "@@IDENTITY" ? "last_insert_rowid()" : upper == "@@ROWCOUNT" ? "changes()" : upper.StartsWith("@@", StringComparison.Ordinal) ? "0" : token.Text);
                    used.Add(token.Text);
                }
                else if ((token.Kind == 'w' || token.Kind == 'q') && token.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && Text(i + 1) == ".")
                {
                    i++;
                }
                else if (word == "TOP" && (Word(i - 1) == "SELECT" || Word(i - 1) == "DISTINCT"))
                {
                    i += Text(i + 1) == "(" ? 3 : 1;
                    limit = tokens[i - (Text(i) == ")" ? 1 : 0)].Text;
                    used.Add(limit);
                }
                else if ((word == "GETDATE" || word == "GETUTCDATE" || word == "SCOPE_IDENTITY") && Text(i + 1) == "(" && Text(i + 2) == ")")
                {
                    i += 2;
                    text.Append(word == "SCOPE_IDENTITY" ? "last_insert_rowid()" : String.Format("strftime('%Y-%m-%d %H:%M:%f','now'{0})", word == "GETDATE" ? ",'localtime'" : String.Empty));
                }
                else
                {
                    text.Append(word == "ISNULL" ? "IFNULL" : word == "LEN" ? "LENGTH" : word == "MAX" && Text(i - 1) == "(" && Text(i + 1) == ")" ? "-1" : sql.Substring(token.Start, token.End - token.Start));
                }
            }
            return limit == null ? text.ToString() : String.Format("{0} LIMIT {1}", text, limit);
        }

        #endregion

        #region Statement boundaries

        /// <summary>Where the statement starting at p ends: IF/ELSE and BEGIN...END whole, CREATE PROCEDURE to the batch end.</summary>
        private int StatementEnd(int p, int end)
        {
            string first = Word(p);
            if (first == "BEGIN" && !IsTran(p + 1))
            {
                int q = p + 1;
                while (q < end && Word(q) != "END")
                {
                    q = Text(q) == ";" ? q + 1 : StatementEnd(q, end);
                }
                return Math.Min(q + 1, end);
            }
            if (first == "IF")
            {
                int then = StatementEnd(ConditionEnd(p + 1, end), end);
                int next = then;
                while (Text(next) == ";")
                {
                    next++;
                }
                return next < end && Word(next) == "ELSE" ? StatementEnd(next + 1, end) : then;
            }
            if ((first == "CREATE" || first == "ALTER") && IsProcedure(p + 1))
            {
                return end;
            }
            int depth = 0;
            int cases = 0;
            bool sawSet = false;
            for (int i = p + 1; i < end; i++)
            {
                string text = Text(i);
                string word = Word(i);
                depth += text == "(" ? 1 : text == ")" ? -1 : 0;
                if (depth > 0 || (text == ";" && depth == 0))
                {
                    if (text == ";")
                    {
                        return i;
                    }
                    continue;
                }
                cases += word == "CASE" ? 1 : 0;
                if ((word == "END" || word == "ELSE") && cases > 0)
                {
                    cases -= word == "END" ? 1 : 0;
                }
                else if (word == "END" || word == "ELSE" || StartsStatement(word, first, Word(i - 1), ref sawSet))
                {
                    return i;
                }
            }
            return end;
        }

        private int ConditionEnd(int p, int end)
        {
            int depth = 0;
            for (int i = p; i < end; i++)
            {
                depth += Text(i) == "(" ? 1 : Text(i) == ")" ? -1 : 0;
                if (depth == 0 && Word(i).Length > 0 && StatementWords.Contains(" " + Word(i) + " "))
                {
                    return i;
                }
            }
            return end;
        }

        private static bool StartsStatement(string word, string first, string previous, ref bool sawSet)
        {
            if (word.Length == 0 || !StatementWords.Contains(" " + word + " "))
            {
                return false;
            }
            if (word == "SELECT")
            {
                return first != "INSERT" && first != "CREATE" && first != "ALTER" && first != "WITH" && previous != "UNION" && previous != "ALL" && previous != "EXCEPT" && previous != "INTERSECT";
            }
            if (word == "SET" && first == "UPDATE" && !sawSet)
            {
                sawSet = true;
                return false;
            }
            if (word == "IF" || word == "DROP" || word == "ALTER")
            {
                return first != "DROP" && first != "CREATE" && first != "ALTER";
            }
            return previous != "ON";
        }

        #endregion

        #region Token helpers

        private string Word(int i)
        {
            return i >= 0 && i < tokens.Count && tokens[i].Kind == 'w' ? tokens[i].Text.ToUpperInvariant() : String.Empty;
        }

        private string Text(int i)
        {
            return i >= 0 && i < tokens.Count ? tokens[i].Text : String.Empty;
        }

        private bool IsTran(int i)
        {
            return Word(i) == "TRAN" || Word(i) == "TRANSACTION";
        }

        private bool IsProcedure(int i)
        {
            int at = Word(i) == "OR" ? i + 2 : i;
            return Word(at) == "PROC" || Word(at) == "PROCEDURE";
        }

        /// <summary>The index after a possibly qualified name (schema.name) starting at i.</summary>
        private int NameEnd(int i)
        {
            while (Text(i + 1) == "." && i + 2 < tokens.Count)
            {
                i += 2;
            }
            return i + 1;
        }

        /// <summary>The first token outside parentheses with this text, or -1.</summary>
        private int Find(int from, int to, string text)
        {
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                if (depth == 0 && tokens[i].Kind != 's' && tokens[i].Kind != 'q' && String.Equals(tokens[i].Text, text, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
                depth += Text(i) == "(" ? 1 : Text(i) == ")" ? -1 : 0;
            }
            return -1;
        }

        /// <summary>The comma-separated items outside parentheses, as [start, end) pairs.</summary>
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
                else
                {
                    depth += Text(i) == "(" ? 1 : Text(i) == ")" ? -1 : 0;
                }
            }
            return items;
        }

        #endregion
    }
}
