/*
 * Drives the built Program.exe under Mono as a user does: writes request lines to its standard
 * input and reads one JSON reply a line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class ProgramTests {
  static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

  /// <summary>
  /// Starts the program, sends the lines and returns the decoded replies.
  /// </summary>
  static List<object> Run(params string[] lines) {
    var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "src/bin/Debug/net48/Program.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
    using (var program = Process.Start(start)) {
      foreach (var line in lines) program.StandardInput.WriteLine(line);
      program.StandardInput.Close();
      var json = new JavaScriptSerializer();
      var replies = program.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(json.DeserializeObject).ToList();
      program.WaitForExit();
      return replies;
    }
  }

  static object Error(object reply) { return ((IDictionary)reply)["error"]; }

  [Fact]
  public void GateAndUnknownAction() {
    var replies = Run("app.info", "pc.nothing {}");
    Assert.Equal("Azione non disponibile.", Error(replies[0]));
    Assert.Equal("Operazione PC sconosciuta.", Error(replies[1]));
  }
}
