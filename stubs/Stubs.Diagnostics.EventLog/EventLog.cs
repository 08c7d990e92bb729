// Stand-in for System.Diagnostics.EventLog (EventLog, EventLogEntry, EventLogEntryType): sources are
// registered in $JALRENIX_STUBS_HOME/eventlog/sources.json, entries appended as JSON lines to
// eventlog/<log>.log. As on Windows, writing from an unregistered source registers it in its log.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Stubs.Common;

namespace System.Diagnostics
{
  public enum EventLogEntryType
  {
    Error = 1,
    Warning = 2,
    Information = 4,
    SuccessAudit = 8,
    FailureAudit = 16
  }

  public class EventLog : Component
  {
    public EventLog() : this("", ".", "") { }
    public EventLog(string logName) : this(logName, ".", "") { }
    public EventLog(string logName, string machineName) : this(logName, machineName, "") { }

    /// <summary>
    /// machineName is kept but never used, so every machine name, remote or invalid, reads and
    /// writes the local files, where the .NET class reaches the named computer and rejects an
    /// invalid name.
    /// </summary>
    public EventLog(string logName, string machineName, string source)
    {
      Log = logName ?? ""; MachineName = machineName; Source = source ?? "";
    }

    public string Log { get; set; }
    public string Source { get; set; }
    public string MachineName { get; set; }

    public EventLogEntryCollection Entries
    {
      get
      {
        var log = string.IsNullOrEmpty(Log) ? LogNameFromSourceName(Source, ".") : Log;
        var file = LogFile(log);
        var list = new List<EventLogEntry>();
        if (File.Exists(file))
          foreach (var line in File.ReadAllLines(file).Where(l => l.Length > 0))
            list.Add(new EventLogEntry(JsonNode.Parse(line), list.Count));
        return new EventLogEntryCollection(list);
      }
    }

    public void WriteEntry(string message) => WriteEntry(message, EventLogEntryType.Information, 0);
    public void WriteEntry(string message, EventLogEntryType type) => WriteEntry(message, type, 0);
    public void WriteEntry(string message, EventLogEntryType type, int eventID) => WriteEntry(message, type, eventID, 0);

    public void WriteEntry(string message, EventLogEntryType type, int eventID, short category)
    {
      if (string.IsNullOrEmpty(Source)) throw new InvalidOperationException("Source property was not set before writing to the event log.");
      if (eventID < 0 || eventID > ushort.MaxValue) throw new ArgumentException("Invalid eventID value '" + eventID + "'. It must be in the range between '0' and '65535'.");
      if ((message ?? "").Length > 31839) throw new ArgumentException("Log entry string is too long. A string written to the event log cannot exceed 32766 characters.");
      // When Log names a different log than the one the source is registered in, this writes to
      // the source's log, while the .NET class throws ArgumentException.
      var log = LogNameFromSourceName(Source, ".");
      if (log.Length == 0) CreateEventSource(Source, log = string.IsNullOrEmpty(Log) ? "Application" : Log);
      var entry = new JsonObject
      {
        ["time"] = DateTime.Now.ToString("o"), ["type"] = type.ToString(), ["source"] = Source,
        ["id"] = eventID, ["category"] = category, ["machine"] = Environment.MachineName, ["message"] = message ?? ""
      };
      var file = LogFile(log);
      StubsHome.Locked(file, () => File.AppendAllText(file, entry.ToJsonString() + "\n", Encoding.UTF8));
    }

    public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID)
    {
      using (var log = new EventLog("", ".", source)) log.WriteEntry(message, type, eventID);
    }

    public void Close() => Dispose();

    public static bool SourceExists(string source) => LogNameFromSourceName(source, ".").Length > 0;
    public static bool SourceExists(string source, string machineName) => SourceExists(source);

    public static string LogNameFromSourceName(string source, string machineName) =>
      ReadSources().TryGetPropertyValue(source ?? "", out var log) ? (string)log : "";

    /// <summary>
    /// Only logs with a registered source count here, so on a fresh store Exists("Application") is
    /// false, while Windows always has the Application log.
    /// </summary>
    public static bool Exists(string logName) =>
      ReadSources().Any(s => string.Equals((string)s.Value, logName, StringComparison.OrdinalIgnoreCase));

    public static void CreateEventSource(string source, string logName)
    {
      if (string.IsNullOrEmpty(source)) throw new ArgumentException("Invalid value '' for parameter 'source'.");
      if (string.IsNullOrEmpty(logName)) logName = "Application";
      UpdateSources(s =>
      {
        if (s.ContainsKey(source)) throw new ArgumentException("Source " + source + " already exists on the local computer.");
        s[source] = logName;
      });
    }

    public static void DeleteEventSource(string source)
    {
      UpdateSources(s =>
      {
        if (!s.Remove(source)) throw new ArgumentException("The source '" + source + "' is not registered on machine '.', or you do not have write access to the Application event log.");
      });
    }

    public static void DeleteEventSource(string source, string machineName) => DeleteEventSource(source);

    static readonly JsonNodeOptions _opt = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
    static string SourcesFile => Path.Combine(StubsHome.Dir("eventlog"), "sources.json");
    static string LogFile(string log) => Path.Combine(StubsHome.Dir("eventlog"), log + ".log");

    static JsonObject ReadSources() =>
      File.Exists(SourcesFile) ? (JsonObject)JsonNode.Parse(File.ReadAllText(SourcesFile), _opt) : new JsonObject(_opt);

    static void UpdateSources(Action<JsonObject> change)
    {
      var file = SourcesFile;
      StubsHome.Locked(file, () =>
      {
        var s = ReadSources();
        change(s);
        StubsHome.WriteAtomic(file, Encoding.UTF8.GetBytes(s.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
      });
    }
  }

  public sealed class EventLogEntry
  {
    internal EventLogEntry(JsonNode n, int index)
    {
      Index = index;
      TimeGenerated = TimeWritten = DateTime.Parse((string)n["time"], null, Globalization.DateTimeStyles.RoundtripKind);
      EntryType = Enum.Parse<EventLogEntryType>((string)n["type"]);
      Source = (string)n["source"];
      InstanceId = (int)n["id"];
      CategoryNumber = (short)(int)n["category"];
      MachineName = (string)n["machine"];
      Message = (string)n["message"];
    }

    public int Index { get; }
    public DateTime TimeGenerated { get; }
    public DateTime TimeWritten { get; }
    public EventLogEntryType EntryType { get; }
    public string Source { get; }
    public long InstanceId { get; }
    public int EventID => (int)InstanceId;
    public short CategoryNumber { get; }
    public string MachineName { get; }
    public string Message { get; }
  }

  public class EventLogEntryCollection : ICollection, IEnumerable<EventLogEntry>
  {
    private readonly List<EventLogEntry> _list;
    internal EventLogEntryCollection(List<EventLogEntry> list) => _list = list;
    public int Count => _list.Count;
    public virtual EventLogEntry this[int index] => _list[index];
    public IEnumerator<EventLogEntry> GetEnumerator() => _list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;
    void ICollection.CopyTo(Array array, int index) => ((ICollection)_list).CopyTo(array, index);
  }
}
