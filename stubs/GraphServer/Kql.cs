// The Kusto subset the local Resource Graph stand-in evaluates over the directory file's "resources":
//   Resources | where <col> <op> <value> [and|or ...] | project a, b, x = c | order by c [asc|desc] | take n
// ops: == != =~ !~ contains !contains has !has startswith endswith in in~ !in; columns may be dotted
// (properties.x) or tags['k']. Anything else is answered as an invalid query.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JalreNix.Stubs.GraphServer
{
    internal static class Kql
    {
        private static readonly Regex _Pred = new Regex(
            @"^\s*(?<col>[\w.\[\]'""]+)\s*(?<op>==|!=|=~|!~|!contains\b|contains\b|!has\b|has\b|startswith\b|endswith\b|in~|!in\b|in\b)\s*(?<val>.+?)\s*$",
            RegexOptions.IgnoreCase);

        public static List<JObject> Run(string query, IEnumerable<JObject> resources, out List<string> columns)
        {
            var parts = _Split(query, '|');
            if (!parts[0].Trim().Equals("Resources", StringComparison.OrdinalIgnoreCase))
                throw new StandInError(400, "InvalidQuery", $"Table '{parts[0].Trim()}' is not supported.");
            var rows = resources.ToList();
            columns = null;
            foreach (string raw in parts.Skip(1))
            {
                string op = raw.Trim();
                var m = Regex.Match(op, @"^(where|project|order\s+by|sort\s+by|take|limit)\b\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!m.Success) throw new StandInError(400, "InvalidQuery", "Unsupported query operator: " + op);
                string kind = Regex.Replace(m.Groups[1].Value.ToLowerInvariant(), @"\s+", " "), arg = m.Groups[2].Value.Trim();
                switch (kind)
                {
                    case "where":
                        var cond = _Condition(arg);
                        rows = rows.Where(cond).ToList();
                        break;
                    case "project":
                        var cols = _Split(arg, ',').Select(c => c.Split('=')).Select(c => (name: c[0].Trim(), src: c.Last().Trim())).ToList();
                        // A source column the row lacks becomes a null value here, whereas Kusto
                        // rejects a query that projects a column it cannot resolve.
                        rows = rows.Select(r => new JObject(cols.Select(c => new JProperty(c.name, Get(r, c.src)?.DeepClone())))).ToList();
                        columns = cols.Select(c => c.name).ToList();
                        break;
                    case "take":
                    case "limit":
                        rows = rows.Take(int.Parse(arg)).ToList();
                        break;
                    default:
                        IOrderedEnumerable<JObject> sorted = null;
                        var cmp = Comparer<JToken>.Create((x, y) => ODataFilter.Compare(x, y) ?? 0);
                        foreach (var key in _Split(arg, ','))
                        {
                            var k = key.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            bool asc = k.Length > 1 && k[1].Equals("asc", StringComparison.OrdinalIgnoreCase); // Kusto sorts descending by default
                            Func<JObject, JToken> sel = r => Get(r, k[0]);
                            sorted = sorted == null ? (asc ? rows.OrderBy(sel, cmp) : rows.OrderByDescending(sel, cmp))
                                                    : (asc ? sorted.ThenBy(sel, cmp) : sorted.ThenByDescending(sel, cmp));
                        }
                        rows = (sorted ?? (IEnumerable<JObject>)rows).ToList();
                        break;
                }
            }
            columns ??= rows.SelectMany(r => r.Properties().Select(p => p.Name)).Distinct().ToList();
            return rows;
        }

        /// <summary>A column by name, dotted path or tags['k'] (names without case); null when missing.</summary>
        public static JToken Get(JObject row, string column)
            => ODataFilter.Get(row, Regex.Replace(column, @"\[\s*['""]([^'""]*)['""]\s*\]", ".$1"));

        /// <summary>
        /// The type comes from the first row whose value is present and not null, so a column that
        /// is empty in every row is reported as string; Resource Graph takes column types from the
        /// query's schema, not from the data.
        /// </summary>
        public static string ColumnType(IEnumerable<JObject> rows, string column)
        {
            var t = rows.Select(r => Get(r, column)).FirstOrDefault(v => v != null && v.Type != JTokenType.Null);
            return t?.Type switch
            {
                JTokenType.Integer => "integer", JTokenType.Float => "real", JTokenType.Boolean => "boolean",
                JTokenType.Object or JTokenType.Array => "object", _ => "string"
            };
        }

        private static Func<JObject, bool> _Condition(string text)
        {
            var ors = _SplitWord(text, "or").Select(o => _SplitWord(o, "and").Select(_Predicate).ToList()).ToList();
            return r => ors.Any(and => and.All(p => p(r)));
        }

        private static Func<JObject, bool> _Predicate(string text)
        {
            var m = _Pred.Match(text);
            if (!m.Success) throw new StandInError(400, "InvalidQuery", "Unsupported where clause: " + text.Trim());
            string col = m.Groups["col"].Value, op = m.Groups["op"].Value.ToLowerInvariant(), val = m.Groups["val"].Value;
            var values = (op.EndsWith("in") || op == "in~")
                ? _Split(val.Trim().TrimStart('(').TrimEnd(')'), ',').Select(_Literal).ToList()
                : new List<string> { _Literal(val) };
            string v = values[0];
            var ci = StringComparison.OrdinalIgnoreCase;
            return r =>
            {
                // Column names match without case here, while Kusto column names are
                // case-sensitive; a column missing from the row compares as an empty string, where
                // Kusto fails to resolve it and rejects the query.
                var t = Get(r, col);
                string s = t == null || t.Type == JTokenType.Null ? "" : t.Type == JTokenType.String ? (string)t : t.ToString(Newtonsoft.Json.Formatting.None);
                return op switch
                {
                    "==" => s == v, "!=" => s != v, "=~" => s.Equals(v, ci), "!~" => !s.Equals(v, ci),
                    "contains" => s.IndexOf(v, ci) >= 0, "!contains" => s.IndexOf(v, ci) < 0,
                    "has" => _Has(s, v), "!has" => !_Has(s, v),
                    "startswith" => s.StartsWith(v, ci), "endswith" => s.EndsWith(v, ci),
                    "in" => values.Contains(s), "!in" => !values.Contains(s), _ => values.Contains(s, StringComparer.OrdinalIgnoreCase)
                };
            };
        }

        private static bool _Has(string s, string term) => Regex.IsMatch(s, @"(^|[^\w])" + Regex.Escape(term) + @"($|[^\w])", RegexOptions.IgnoreCase);

        private static string _Literal(string text)
        {
            text = text.Trim();
            if (text.Length >= 2 && (text[0] == '\'' || text[0] == '"') && text[text.Length - 1] == text[0]) return text.Substring(1, text.Length - 2);
            if (Regex.IsMatch(text, @"^-?\d+(\.\d+)?$|^(true|false)$", RegexOptions.IgnoreCase)) return text;
            throw new StandInError(400, "InvalidQuery", "Unsupported value: " + text);
        }

        /// <summary>Splits at sep outside quotes and parentheses.</summary>
        private static List<string> _Split(string text, char sep)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == sep && depth == 0) { parts.Add(text.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>Splits at a keyword (e.g. " and ") outside quotes and parentheses.</summary>
        private static List<string> _SplitWord(string text, string word)
        {
            string marked = Regex.Replace(text, @"('[^']*'|""[^""]*"")|\s+" + word + @"\s+", m => m.Groups[1].Success ? m.Value : "\u0001", RegexOptions.IgnoreCase);
            return _Split(marked, '\u0001');
        }
    }
}
