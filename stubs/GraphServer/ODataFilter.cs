// Graph query options of the local stand-in: $filter (eq ne gt ge lt le, and or not, parentheses,
// startswith endswith contains indexof tolower toupper length), $search ("prop:text", OR/AND) and $orderby.
// Directory strings compare without case, as Graph's do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace JalreNix.Stubs.GraphServer
{
    internal sealed class ODataFilter
    {
        private static readonly Regex _Tokens = new Regex(@"\s*('(?:[^']|'')*'|[(),]|[A-Za-z_@$][\w./@$]*|-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
        private readonly List<string> _T;
        private int _P;

        private ODataFilter(string text)
        {
            _T = new List<string>();
            int pos = 0;
            foreach (Match m in _Tokens.Matches(text))
            {
                if (m.Index != pos) throw new StandInError(400, "BadRequest", "Invalid filter clause near position " + pos + ".");
                _T.Add(m.Groups[1].Value);
                pos = m.Index + m.Length;
            }
            if (text.Substring(pos).Trim().Length > 0) throw new StandInError(400, "BadRequest", "Invalid filter clause near position " + pos + ".");
        }

        public static Func<JObject, bool> Parse(string text)
        {
            var p = new ODataFilter(text);
            var f = p._Or();
            if (p._P < p._T.Count) throw new StandInError(400, "BadRequest", "Invalid filter clause: unexpected '" + p._T[p._P] + "'.");
            return f;
        }

        private string _Peek => _P < _T.Count ? _T[_P] : null;
        private bool _Take(string word)
        {
            if (!string.Equals(_Peek, word, StringComparison.OrdinalIgnoreCase)) return false;
            _P++;
            return true;
        }
        private string _Next() => _P < _T.Count ? _T[_P++] : throw new StandInError(400, "BadRequest", "Invalid filter clause: unexpected end.");
        private void _Expect(string word) { if (!_Take(word)) throw new StandInError(400, "BadRequest", $"Invalid filter clause: '{word}' expected."); }

        private Func<JObject, bool> _Or()
        {
            var left = _And();
            while (_Take("or")) { var l = left; var r = _And(); left = o => l(o) || r(o); }
            return left;
        }

        private Func<JObject, bool> _And()
        {
            var left = _Not();
            while (_Take("and")) { var l = left; var r = _Not(); left = o => l(o) && r(o); }
            return left;
        }

        private Func<JObject, bool> _Not()
        {
            if (_Take("not")) { var x = _Not(); return o => !x(o); }
            if (_Take("(")) { var e = _Or(); _Expect(")"); return e; }
            var left = _Operand();
            string op = _Peek?.ToLowerInvariant();
            if (op is "eq" or "ne" or "gt" or "ge" or "lt" or "le")
            {
                _P++;
                var right = _Operand();
                return o =>
                {
                    int? c = Compare(left(o), right(o));
                    return op switch
                    {
                        "eq" => c == 0, "ne" => c != 0, "gt" => c > 0, "ge" => c >= 0, "lt" => c < 0, _ => c <= 0
                    };
                };
            }
            return o => left(o) is JValue v && v.Type == JTokenType.Boolean && (bool)v;
        }

        private Func<JObject, JToken> _Operand()
        {
            string tok = _Next();
            if (tok.StartsWith("'")) { var s = new JValue(tok.Substring(1, tok.Length - 2).Replace("''", "'")); return o => s; }
            if (char.IsDigit(tok[0]) || tok[0] == '-') { var n = new JValue(double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture)); return o => n; }
            switch (tok.ToLowerInvariant())
            {
                case "true": return o => new JValue(true);
                case "false": return o => new JValue(false);
                case "null": return o => JValue.CreateNull();
            }
            if (!_Take("(")) return o => Get(o, tok);
            var args = new List<Func<JObject, JToken>> { _Operand() };
            while (_Take(",")) args.Add(_Operand());
            _Expect(")");
            string fn = tok.ToLowerInvariant();
            Func<JObject, int, string> str = (o, i) => i < args.Count ? _Str(args[i](o)) : null;
            return fn switch
            {
                "startswith" => o => new JValue(str(o, 0)?.StartsWith(str(o, 1) ?? "", StringComparison.OrdinalIgnoreCase) == true),
                "endswith" => o => new JValue(str(o, 0)?.EndsWith(str(o, 1) ?? "", StringComparison.OrdinalIgnoreCase) == true),
                "contains" => o => new JValue(str(o, 0)?.IndexOf(str(o, 1) ?? "", StringComparison.OrdinalIgnoreCase) >= 0),
                "substringof" => o => new JValue(str(o, 1)?.IndexOf(str(o, 0) ?? "", StringComparison.OrdinalIgnoreCase) >= 0),
                "indexof" => o => new JValue((double)(str(o, 0)?.IndexOf(str(o, 1) ?? "", StringComparison.OrdinalIgnoreCase) ?? -1)),
                "tolower" => o => new JValue(str(o, 0)?.ToLowerInvariant()),
                "toupper" => o => new JValue(str(o, 0)?.ToUpperInvariant()),
                "length" => o => new JValue((double)(str(o, 0)?.Length ?? 0)),
                _ => throw new StandInError(400, "BadRequest", "Unsupported or invalid query filter clause: function '" + tok + "'.")
            };
        }

        /// <summary>A property by path ("a/b"), its name without case; null when missing.</summary>
        public static JToken Get(JObject o, string path)
        {
            JToken cur = o;
            foreach (var part in path.Split('/', '.'))
                cur = (cur as JObject)?.GetValue(part, StringComparison.OrdinalIgnoreCase);
            return cur;
        }

        private static string _Str(JToken t) => t == null || t.Type == JTokenType.Null ? null : t.Type == JTokenType.String ? (string)t : t.ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>Compares two values (strings without case); null for values that do not compare.</summary>
        public static int? Compare(JToken a, JToken b)
        {
            bool an = a == null || a.Type == JTokenType.Null, bn = b == null || b.Type == JTokenType.Null;
            if (an || bn) return an && bn ? 0 : (int?)(an ? -1 : 1);
            if (a is JValue va && b is JValue vb)
            {
                if (va.Type is JTokenType.Integer or JTokenType.Float && vb.Type is JTokenType.Integer or JTokenType.Float)
                    return ((double)va).CompareTo((double)vb);
                if (va.Type == JTokenType.Boolean || vb.Type == JTokenType.Boolean)
                    return string.Equals(_Str(va), _Str(vb), StringComparison.OrdinalIgnoreCase) ? 0 : (int?)null;
                return string.Compare(_Str(va), _Str(vb), StringComparison.OrdinalIgnoreCase);
            }
            // An array equals a value when any of its elements equals it, so a plain eq on a
            // collection property matches here, whereas Graph rejects that comparison and requires
            // an any() lambda.
            return a is JArray arr && arr.Any(x => Compare(x, b) == 0) ? 0 : (int?)null;
        }

        /// <summary>$search: "prop:text" clauses (text found in the property, without case) joined by OR or AND.</summary>
        public static Func<JObject, bool> ParseSearch(string search)
        {
            var clauses = Regex.Matches(search, "\"([^\":]+):([^\"]*)\"").Select(m => (prop: m.Groups[1].Value, text: m.Groups[2].Value)).ToList();
            if (clauses.Count == 0) throw new StandInError(400, "BadRequest", "Syntax error: $search must look like \"property:text\".");
            // A single OR anywhere turns every clause into an alternative, so mixed AND and OR
            // terms are not grouped as Graph groups them; each clause also matches its text
            // anywhere in the property, not only at the start of words as Graph's tokenized search
            // does.
            bool any = Regex.IsMatch(search, @"\bOR\b");
            Func<JObject, (string prop, string text), bool> hit = (o, c) => _Str(Get(o, c.prop))?.IndexOf(c.text, StringComparison.OrdinalIgnoreCase) >= 0;
            return o => any ? clauses.Any(c => hit(o, c)) : clauses.All(c => hit(o, c));
        }

        /// <summary>$orderby: "prop [asc|desc], ...".</summary>
        public static IEnumerable<JObject> OrderBy(IEnumerable<JObject> items, string orderBy)
        {
            IOrderedEnumerable<JObject> sorted = null;
            var cmp = Comparer<JToken>.Create((x, y) => Compare(x, y) ?? 0);
            foreach (var key in orderBy.Split(','))
            {
                var parts = key.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                bool desc = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                Func<JObject, JToken> sel = o => Get(o, parts[0]);
                sorted = sorted == null ? (desc ? items.OrderByDescending(sel, cmp) : items.OrderBy(sel, cmp))
                                        : (desc ? sorted.ThenByDescending(sel, cmp) : sorted.ThenBy(sel, cmp));
            }
            return sorted ?? items;
        }
    }
}
