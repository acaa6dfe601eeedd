// Stand-in for SQL Server (part of the SQL Server stand-in, see TdsServer.cs): rewrites the T-SQL that
// src/Functions.cs and db/*.sql contain into SQLite statements, and gives SQLite the SQL Server
// functions they call (GETDATE, DATEDIFF, CONVERT, STUFF, FORMAT, CONCAT). Nothing beyond that.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

enum Tk { Word, Str, Num, Op, Space }

record Token(Tk Kind, string Text)
{
    public bool Is(string word) => Kind == Tk.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
}

static class SqlTranslator
{
    static readonly string[] StatementStarts = { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "BEGIN", "COMMIT", "ROLLBACK", "CREATE" };

    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                tokens.Add(new Token(Tk.Space, " "));
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = i < 0 ? sql.Length : i + 2;
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
            {
                if (c != '\'') i++;
                var s = new StringBuilder("'");
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == '\'')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '\'') { s.Append("''"); i += 2; continue; }
                        i++;
                        break;
                    }
                    s.Append(sql[i++]);
                }
                tokens.Add(new Token(Tk.Str, s.Append('\'').ToString()));
            }
            else if (c == '[')
            {
                i = sql.IndexOf(']', i) + 1;
                tokens.Add(new Token(Tk.Word, sql.Substring(start, i - start)));
            }
            else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
            {
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                tokens.Add(new Token(Tk.Word, sql.Substring(start, i - start)));
            }
            else if (char.IsDigit(c))
            {
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                tokens.Add(new Token(Tk.Num, sql.Substring(start, i - start)));
            }
            else
            {
                string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                if (two == ">=" || two == "<=" || two == "<>" || two == "!=" || two == "||")
                {
                    tokens.Add(new Token(Tk.Op, two));
                    i += 2;
                }
                else
                {
                    tokens.Add(new Token(Tk.Op, c.ToString()));
                    i++;
                }
            }
        }
        // "> =" is read by SQL Server as ">=".
        for (int k = 0; k < tokens.Count; k++)
        {
            if (tokens[k].Text == ">" && tokens[k].Kind == Tk.Op)
            {
                int n = Next(tokens, k);
                if (n < tokens.Count && tokens[n].Text == "=")
                {
                    tokens[k] = new Token(Tk.Op, ">=");
                    tokens.RemoveRange(k + 1, n - k);
                }
            }
        }
        return tokens;
    }

    static int Next(List<Token> t, int i)
    {
        i++;
        while (i < t.Count && t[i].Kind == Tk.Space) i++;
        return i;
    }

    static int Prev(List<Token> t, int i)
    {
        i--;
        while (i >= 0 && t[i].Kind == Tk.Space) i--;
        return i;
    }

    public static string Join(IEnumerable<Token> tokens) => string.Concat(tokens.Select(t => t.Text)).Trim();

    // Splits a T-SQL batch into SQLite statements. Statements need not end with ';'.
    public static List<string> Translate(string batch)
    {
        var tokens = Tokenize(batch);
        var result = new List<string>();
        int first = Next(tokens, -1);
        if (first < tokens.Count && tokens[first].Is("CREATE"))
        {
            int second = Next(tokens, first);
            if (second < tokens.Count && (tokens[second].Is("PROCEDURE") || tokens[second].Is("PROC")))
            {
                result.Add(Join(tokens));
                return result;
            }
        }
        var current = new List<Token>();
        int depth = 0;
        int i = 0;
        while (i < tokens.Count)
        {
            Token t = tokens[i];
            if (t.Text == "(") depth++;
            if (t.Text == ")") depth--;
            if (depth == 0 && t.Text == ";")
            {
                Flush(current, result);
                i++;
                continue;
            }
            if (depth == 0 && t.Kind == Tk.Word && StatementStarts.Any(t.Is))
            {
                Flush(current, result);
                if (t.Is("IF"))
                {
                    i = TranslateIf(tokens, i, result);
                    continue;
                }
                if (t.Is("BEGIN") || t.Is("COMMIT") || t.Is("ROLLBACK"))
                {
                    int n = Next(tokens, i);
                    if (n < tokens.Count && (tokens[n].Is("TRAN") || tokens[n].Is("TRANSACTION")))
                    {
                        result.Add(t.Text.ToUpperInvariant());
                        i = n + 1;
                        continue;
                    }
                }
            }
            current.Add(t);
            i++;
        }
        Flush(current, result);
        return result;
    }

    static void Flush(List<Token> current, List<string> result)
    {
        if (current.Any(t => t.Kind != Tk.Space))
        {
            result.Add(Rewrite(current));
        }
        current.Clear();
    }

    // IF <condition> BEGIN INSERT INTO t(..) VALUES (..) END  ->  INSERT INTO t(..) SELECT .. WHERE <condition>
    static int TranslateIf(List<Token> tokens, int i, List<string> result)
    {
        // SQL Server runs any statement under IF; here the body must be one INSERT ... VALUES
        // (...), which becomes INSERT ... SELECT ... WHERE condition, and no ELSE branch is read.
        int depth = 0;
        int j = i + 1;
        while (!(depth == 0 && tokens[j].Is("BEGIN")))
        {
            if (tokens[j].Text == "(") depth++;
            if (tokens[j].Text == ")") depth--;
            j++;
        }
        var condition = tokens.GetRange(i + 1, j - i - 1);
        int end = j + 1;
        while (!(depth == 0 && tokens[end].Is("END")))
        {
            if (tokens[end].Text == "(") depth++;
            if (tokens[end].Text == ")") depth--;
            end++;
        }
        var body = tokens.GetRange(j + 1, end - j - 1);
        int values = body.FindIndex(t => t.Is("VALUES"));
        int open = body.FindIndex(values, t => t.Text == "(");
        int close = body.FindLastIndex(t => t.Text == ")");
        var insert = new List<Token>(body.Take(values));
        insert.Add(new Token(Tk.Word, "SELECT "));
        insert.AddRange(body.Skip(open + 1).Take(close - open - 1));
        insert.Add(new Token(Tk.Word, " WHERE "));
        insert.AddRange(condition);
        result.Add(Rewrite(insert));
        return end + 1;
    }

    static string Rewrite(List<Token> t)
    {
        t = new List<Token>(t);
        List<Token> returning = null;
        for (int i = 0; i < t.Count; i++)
        {
            int n = Next(t, i);
            int p = Prev(t, i);
            // Unlike SQL Server, which concatenates whenever either side is a string column or
            // value, + becomes || only next to a string literal, so two text columns joined with +
            // stay numeric addition in SQLite.
            if (t[i].Kind == Tk.Op && t[i].Text == "+"
                && ((p >= 0 && t[p].Kind == Tk.Str) || (n < t.Count && t[n].Kind == Tk.Str)))
            {
                t[i] = new Token(Tk.Op, "||");
            }
            else if ((t[i].Is("DATEDIFF") || t[i].Is("CONVERT")) && n < t.Count && t[n].Text == "(")
            {
                int arg = Next(t, n);
                t[arg] = new Token(Tk.Str, "'" + t[arg].Text.ToLowerInvariant() + "'");
            }
            else if (t[i].Is("max") && p >= 0 && t[p].Text == "(" && n < t.Count && t[n].Text == ")")
            {
                t.RemoveRange(p, n - p + 1);
                i = p - 1;
            }
            else if (t[i].Is("IDENTITY"))
            {
                // <type>[(..)] IDENTITY(a,b) [PRIMARY KEY]  ->  INTEGER PRIMARY KEY AUTOINCREMENT
                int from = p;
                if (t[from].Text == ")") from = t.FindLastIndex(from, x => x.Text == "(") - 1;
                from = Prev(t, from + 1);
                int to = t.FindIndex(n, x => x.Text == ")");
                int k1 = Next(t, to), k2 = k1 < t.Count ? Next(t, k1) : k1;
                if (k1 < t.Count && t[k1].Is("PRIMARY") && k2 < t.Count && t[k2].Is("KEY")) to = k2;
                t.RemoveRange(from, to - from + 1);
                t.Insert(from, new Token(Tk.Word, "INTEGER PRIMARY KEY AUTOINCREMENT"));
                i = from;
            }
            else if (t[i].Is("OUTPUT") && n < t.Count && (t[n].Is("inserted") || t[n].Text.StartsWith("inserted.", StringComparison.OrdinalIgnoreCase)))
            {
                // OUTPUT inserted.a[, inserted.b]  ->  RETURNING a, b at the end of the statement
                int k = i + 1;
                returning = new List<Token>();
                while (k < t.Count)
                {
                    if (t[k].Kind == Tk.Space) { k++; continue; }
                    if (t[k].Is("inserted") && k + 2 < t.Count && t[k + 1].Text == ".") { k += 2; }
                    if (t[k].Kind != Tk.Word) break;
                    returning.Add(t[k]);
                    int comma = Next(t, k);
                    if (comma >= t.Count || t[comma].Text != ",") { k++; break; }
                    returning.Add(new Token(Tk.Op, ","));
                    k = comma + 1;
                }
                t.RemoveRange(i, k - i);
                i--;
            }
        }
        string sql = Join(t);
        if (returning != null)
        {
            sql += " RETURNING " + Join(returning);
        }
        return sql;
    }

    // CREATE PROCEDURE name @a type, .. AS <body>  ->  (name, body)
    public static (string Name, string Body) ParseProcedure(string sql)
    {
        // The parameter list before AS is dropped, so unlike SQL Server no declared default is
        // applied: every parameter the body uses must come with the call.
        var t = Tokenize(sql);
        int create = Next(t, -1);
        int name = Next(t, Next(t, create));
        int depth = 0;
        int k = name + 1;
        while (!(depth == 0 && t[k].Is("AS")))
        {
            if (t[k].Text == "(") depth++;
            if (t[k].Text == ")") depth--;
            k++;
        }
        return (t[name].Text.Trim('[', ']'), Join(t.Skip(k + 1)));
    }

    public static void RegisterFunctions(SqliteConnection db)
    {
        // Gives the local time as text in yyyy-MM-dd HH:mm:ss.fff form, where SQL Server returns a
        // datetime value.
        db.CreateFunction("getdate", () => Canonical(DateTime.Now), false);
        // The unit is ignored: the result is always whole calendar days from a to b, e.g. 23:00 to
        // 01:00 the next day gives 1, so DATEDIFF(hour, ...) gives days here where SQL Server
        // counts hours.
        db.CreateFunction("datediff", (string unit, object a, object b) =>
            a == null || b == null ? (long?)null : (long)(ParseDate(b).Date - ParseDate(a).Date).TotalDays, true);
        // Registered with two arguments, so a SQL Server style argument is not accepted, and any
        // target but datetime returns the value as invariant text instead of converting it to that
        // type.
        db.CreateFunction("convert", (string type, object value) =>
            value == null ? null : type == "datetime" ? Canonical(ParseDate(value)) : Convert.ToString(value, CultureInfo.InvariantCulture), true);
        db.CreateFunction("stuff", (string s, long start, long length, string insert) =>
            s == null || start < 1 || start > s.Length ? null : s.Remove((int)start - 1, (int)Math.Min(length, s.Length - start + 1)).Insert((int)start - 1, insert ?? ""), true);
        db.CreateFunction("format", (object value, string format) => value switch
        {
            null => null,
            string s => ParseDate(s).ToString(format, CultureInfo.InvariantCulture),
            long l => l.ToString(format, CultureInfo.InvariantCulture),
            double d => d.ToString(format, CultureInfo.InvariantCulture),
            _ => value.ToString()
        }, true);
        db.CreateFunction("concat", (object[] args) =>
            string.Concat(args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))), true);
    }

    static string Canonical(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    static readonly string[] DateFormats =
    {
        "yyyy-MM-dd HH:mm:ss.fff", "yyyyMMdd HH:mm:ss:fff", "yyyyMMdd HH:mm:ss", "MM/dd/yyyy", "yyyyMMdd", "yyyy-MM-dd"
    };

    // Reads a date the way SQL Server converts a string to datetime (language us_english).
    static DateTime ParseDate(object value)
    {
        string s = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        // Only these six layouts parse; strings SQL Server also accepts, such as ISO 8601 with a T
        // between date and time, throw here.
        if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
        {
            return d;
        }
        throw new FormatException("Conversion failed when converting date and/or time from character string.");
    }
}
