// Stand-in for Microsoft.Owin.dll (Katana): header collections and the path/query/host strings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Owin
{
    public interface IHeaderDictionary : IDictionary<string, string[]>
    {
        new string this[string key] { get; set; }
        string Get(string key);
        IList<string> GetValues(string key);
        void Append(string key, string value);
        void AppendValues(string key, params string[] values);
        void Set(string key, string value);
    }

    public class HeaderDictionary : Dictionary<string, string[]>, IHeaderDictionary
    {
        public HeaderDictionary() : base(StringComparer.OrdinalIgnoreCase) { }
        string IHeaderDictionary.this[string key] { get => Get(key); set => Set(key, value); }
        public string Get(string key) => TryGetValue(key, out string[] v) && v != null ? string.Join(",", v) : null;
        public IList<string> GetValues(string key) => TryGetValue(key, out string[] v) ? v : null;
        public void Append(string key, string value) => AppendValues(key, value);
        public void AppendValues(string key, params string[] values) => this[key] = TryGetValue(key, out string[] v) ? v.Concat(values).ToArray() : values;
        public void Set(string key, string value) { if (value == null) Remove(key); else this[key] = new[] { value }; }
    }

    public struct PathString
    {
        /// <summary>
        /// A value not starting with '/' is accepted here, while Katana's PathString throws
        /// ArgumentException; ToString also returns the raw text where Katana escapes it.
        /// </summary>
        public PathString(string value) { Value = string.IsNullOrEmpty(value) ? null : value; }
        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);
        public override string ToString() => Value ?? "";
    }

    public struct QueryString
    {
        public QueryString(string value) { Value = string.IsNullOrEmpty(value) ? null : value; }
        public string Value { get; }
        public bool HasValue => !string.IsNullOrEmpty(Value);
        public override string ToString() => HasValue ? "?" + Value : "";
    }

    public struct HostString
    {
        public HostString(string value) { Value = value; }
        public string Value { get; }
        public override string ToString() => Value ?? "";
    }
}
