/*
 * Reads one request a line from standard input, as "<action> <JSON args>", and writes one JSON
 * line for each: the result of Bridge.Dispatch, or {"error": message} when it throws.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

static class Program {
  static void Main() {
    var bridge = new Bridge();
    var json = new JavaScriptSerializer();
    string line;
    while ((line = Console.ReadLine()) != null) {
      var parts = line.Split(new[] { ' ' }, 2);
      object reply;
      try {
        reply = bridge.Dispatch(parts[0], parts.Length > 1 ? json.Deserialize<Dictionary<string, object>>(parts[1]) : new Dictionary<string, object>());
      } catch (Exception e) { reply = new Dictionary<string, object> { { "error", e.Message } }; }
      Console.WriteLine(json.Serialize(reply));
    }
  }
}
