/*
 * Stand-in for WMI (System.Management on Windows), which this machine lacks. It answers
 * "SELECT a,b FROM Class" from a repository file named by the WMI_REPOSITORY variable: each
 * instance is headed by a line "[<namespace> <Class>]" and followed by "Property=Value" lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management {
  public class ManagementException : Exception {
    public ManagementException(string message) : base(message) {}
  }

  public class ManagementScope {
    public readonly string Path;
    public ManagementScope(string path) { Path = path; }
  }

  public class ObjectQuery {
    public readonly string QueryString;
    public ObjectQuery(string query) { QueryString = query; }
  }

  public class EnumerationOptions {
    public bool Rewindable { get; set; }
    public bool ReturnImmediately { get; set; }
    public TimeSpan Timeout { get; set; }
  }

  public class ManagementBaseObject : IDisposable {
    readonly Dictionary<string, object> properties;
    internal ManagementBaseObject(Dictionary<string, object> properties) { this.properties = properties; }
    /// <summary>
    /// A name that was not selected gives null in this stub, whereas System.Management throws a
    /// ManagementException for a property the object does not have.
    /// </summary>
    public object this[string name] { get { object value; return properties.TryGetValue(name, out value) ? value : null; } }
    public void Dispose() {}
  }

  public class ManagementObjectCollection : IEnumerable, IDisposable {
    readonly List<ManagementBaseObject> items;
    internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
    public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    public void Dispose() {}
  }

  public class ManagementObjectSearcher : IDisposable {
    readonly ManagementScope scope;
    readonly ObjectQuery query;

    /// <summary>
    /// The options are ignored in this stub, unlike System.Management, where they set rewinding,
    /// immediate return and the timeout of the enumeration.
    /// </summary>
    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) { this.scope = scope; this.query = query; }

    /// <summary>
    /// Reads the repository anew and returns the instances of the queried class in the scope's
    /// namespace, each holding the selected properties. A namespace with no instances is invalid.
    /// </summary>
    public ManagementObjectCollection Get() {
      var words = query.QueryString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (words.Length != 4 || !words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase) || !words[2].Equals("FROM", StringComparison.OrdinalIgnoreCase)) throw new ManagementException("Invalid query");
      var file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
      if (string.IsNullOrEmpty(file) || !File.Exists(file)) throw new ManagementException("Invalid namespace");
      var instances = new List<KeyValuePair<string[], Dictionary<string, object>>>();
      foreach (var line in File.ReadAllLines(file).Select(l => l.Trim())) {
        if (line.StartsWith("[") && line.EndsWith("]")) instances.Add(new KeyValuePair<string[], Dictionary<string, object>>(line.Trim('[', ']').Split(' '), new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)));
        else if (line.Contains("=") && instances.Count > 0) instances[instances.Count - 1].Value[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
      }
      var inScope = instances.Where(i => i.Key[0].Equals(scope.Path, StringComparison.OrdinalIgnoreCase)).ToList();
      if (inScope.Count == 0) throw new ManagementException("Invalid namespace");
      var names = words[1].Split(',');
      return new ManagementObjectCollection(inScope.Where(i => i.Key.Length > 1 && i.Key[1].Equals(words[3], StringComparison.OrdinalIgnoreCase))
        .Select(i => new ManagementBaseObject(names.ToDictionary(n => n, n => { object value; return i.Value.TryGetValue(n, out value) ? value : null; }))).ToList());
    }

    public void Dispose() {}
  }
}
