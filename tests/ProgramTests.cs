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
  /// <summary>
  /// Climbs four folders up from the test output folder; the program path and stubs/shell are both
  /// resolved from this root.
  /// </summary>
  static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

  /// <summary>
  /// With no variables the child inherits the test process environment unchanged.
  /// </summary>
  static List<object> Run(params string[] lines) { return Run(new Dictionary<string, string>(), lines); }

  /// <summary>
  /// Starts the program with the given variables (null removes one), sends the lines and returns
  /// the decoded replies.
  /// </summary>
  static List<object> Run(Dictionary<string, string> variables, params string[] lines) {
    // UseShellExecute must be false for the redirection and for EnvironmentVariables to take
    // effect; UTF-8 decoding keeps characters such as ’ in the Italian messages intact.
    var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "src/bin/Debug/net48/Program.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
    // A null value deletes an inherited variable instead of setting it; WifiWithoutServiceFails
    // relies on this to drop WLAN_ADAPTERS.
    foreach (var variable in variables) if (variable.Value == null) start.EnvironmentVariables.Remove(variable.Key); else start.EnvironmentVariables[variable.Key] = variable.Value;
    using (var program = Process.Start(start)) {
      foreach (var line in lines) program.StandardInput.WriteLine(line);
      // Closing input makes the program's ReadLine return null so its loop ends; without it
      // ReadToEnd would wait forever.
      program.StandardInput.Close();
      var json = new JavaScriptSerializer();
      // All output is read before WaitForExit so a full pipe cannot stall the child; blank pieces
      // are dropped, and each line decodes to a dictionary, an object array or a plain value.
      var replies = program.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(json.DeserializeObject).ToList();
      program.WaitForExit();
      return replies;
    }
  }

  /// <summary>
  /// The non-generic indexer gives null when the reply has no error key; a reply that is not an
  /// object fails the cast.
  /// </summary>
  static object Error(object reply) { return ((IDictionary)reply)["error"]; }

  static string Temp(string name, string text) {
    // The random prefix keeps files from different tests apart while the name keeps the given
    // suffix.
    var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + name);
    File.WriteAllText(path, text);
    return path;
  }

  /// <summary>
  /// Writes the values of one key into a registry folder laid out as Mono keeps it.
  /// </summary>
  static void Key(string registry, string path, string values) {
    Directory.CreateDirectory(Path.Combine(registry, path));
    File.WriteAllText(Path.Combine(registry, path, "values.xml"), "<values>" + values + "</values>");
  }

  /// <summary>
  /// Nested JSON objects decode as Dictionary&lt;string, object&gt;, so the cast holds for any
  /// object field.
  /// </summary>
  static Dictionary<string, object> Field(object row, string name) { return (Dictionary<string, object>)((IDictionary)row)[name]; }

  [Fact]
  public void GateAndUnknownAction() {
    // The first line has no JSON part, so Program passes an empty dictionary; the two different
    // messages separate a refused action from an unknown pc action.
    var replies = Run("app.info", "pc.nothing {}");
    Assert.Equal("Azione non disponibile.", Error(replies[0]));
    Assert.Equal("Operazione PC sconosciuta.", Error(replies[1]));
  }

  [Fact]
  public void InfoReadsTheRepository() {
    // The stub trims each whole line, so Model arrives as "  Box 1"; expecting "Box 1" shows the
    // leading spaces are removed by the code under test.
    var repository = Temp(".wmi", "[root\\cimv2 Win32_ComputerSystem]\nManufacturer=Acme\nModel=  Box 1  \n[root\\cimv2 Win32_Processor]\nName=A\nNumberOfCores=4\n[root\\cimv2 Win32_Processor]\nName=B\n[root\\cimv2 Win32_DiskDrive]\nModel=Disk\nSize=1000\n");
    var info = (IDictionary)Run(new Dictionary<string, string> { { "WMI_REPOSITORY", repository } }, "pc.info")[0];
    Assert.Equal("Box 1", Field(info, "machine")["Model"]);
    // A selected property with no line in the repository comes back as null from the stub.
    Assert.Null(Field(info, "machine")["TotalPhysicalMemory"]);
    // With no operating system instance in the repository the whole os field is expected to be
    // null.
    Assert.Null(info["os"]);
    Assert.Equal(new[] { "A", "B" }, ((object[])info["cpu"]).Select(row => ((IDictionary)row)["Name"]));
    // Repository values are strings, and Size is expected to stay the string "1000".
    Assert.Equal("1000", ((IDictionary)((object[])info["disks"])[0])["Size"]);
    // Volumes is still an array even though no volume instances exist.
    Assert.IsType<object[]>(info["volumes"]);
  }

  [Fact]
  public void BatteryJoinsPacksByInstanceName() {
    // The BAT0 status is written as "bat0", so the expected join matches instance names without
    // regard to case; a cycle count of 4294967295 is expected to come back as null.
    var repository = Temp(".wmi", "[root\\cimv2 Win32_Battery]\nName=Basic\n[root\\wmi BatteryStaticData]\nInstanceName=BAT0\nDesignedCapacity=50000\n[root\\wmi BatteryStatus]\nInstanceName=bat0\nRemainingCapacity=30000\nCharging=True\n[root\\wmi BatteryCycleCount]\nInstanceName=BAT0\nCycleCount=4294967295\n[root\\wmi BatteryStaticData]\nInstanceName=BAT1\nDesignedCapacity=40000\n[root\\wmi BatteryStatus]\nInstanceName=BAT1\nRemainingCapacity=10000\nCharging=False\n");
    var packs = ((object[])Run(new Dictionary<string, string> { { "WMI_REPOSITORY", repository } }, "pc.battery")[0]).Cast<IDictionary>().ToList();
    Assert.Equal(2, packs.Count);
    // Numbers arrive from the stub as strings, so 50000 and true here show the program converts
    // them.
    Assert.Equal(new object[] { 50000, 30000, true, null }, new[] { packs[0]["design"], packs[0]["remaining"], packs[0]["charging"], packs[0]["cycles"] });
    Assert.Equal(new object[] { "", 40000, 10000, false }, new[] { packs[1]["name"], packs[1]["design"], packs[1]["remaining"], packs[1]["charging"] });
  }

  [Fact]
  public void BatteryWithoutInstancesGivesBasicEntries() {
    // No root\wmi instances exist, so the stub throws "Invalid namespace" for those queries and
    // the program must fall back to the Win32_Battery entries; a DesignCapacity of -1 is expected
    // to give a null design.
    var repository = Temp(".wmi", "[root\\cimv2 Win32_Battery]\nName=A\nEstimatedChargeRemaining=80\nDesignCapacity=-1\nFullChargeCapacity=45000\n[root\\cimv2 Win32_Battery]\nName=B\n");
    var packs = ((object[])Run(new Dictionary<string, string> { { "WMI_REPOSITORY", repository } }, "pc.battery")[0]).Cast<IDictionary>().ToList();
    Assert.Equal(2, packs.Count);
    // Each basic entry carries exactly these four keys.
    Assert.Equal(new[] { "charge", "design", "full", "name" }, packs[0].Keys.Cast<string>().OrderBy(key => key));
    Assert.Equal(new object[] { "A", null, 45000, 80 }, new[] { packs[0]["name"], packs[0]["design"], packs[0]["full"], packs[0]["charge"] });
  }

  [Fact]
  public void WifiListsAdaptersWithTheirQuality() {
    // From the expected rows, the first column gives connected, the second the quality, and the
    // name is the rest of the line, spaces included; the third row has no quality and is expected
    // to get 60 from its -70.
    var adapters = Temp(".wlan", "1 70 -50 Scheda Wi-Fi\n0 - - Seconda scheda\n1 - -70 Terza scheda\n");
    var rows = ((object[])Run(new Dictionary<string, string> { { "WLAN_ADAPTERS", adapters } }, "pc.wifi")[0]).Cast<IDictionary>().ToList();
    Assert.Equal(new object[] { "Scheda Wi-Fi", true, 70 }, new[] { rows[0]["name"], rows[0]["connected"], rows[0]["quality"] });
    Assert.Equal(new object[] { "Seconda scheda", false, null }, new[] { rows[1]["name"], rows[1]["connected"], rows[1]["quality"] });
    Assert.Equal(60, rows[2]["quality"]);
  }

  [Fact]
  public void WifiWithoutServiceFails() {
    var reply = Run(new Dictionary<string, string> { { "WLAN_ADAPTERS", null } }, "pc.wifi")[0];
    Assert.Equal("Servizio Wi-Fi non disponibile. Verifica che il servizio WLAN sia attivo.", Error(reply));
  }

  [Fact]
  public void StartupReadsRunKeysWithTheirApproval() {
    // Mono keeps the current user's registry under HOME/.mono/registry and the machine's under
    // MONO_REGISTRY_PATH, so both are pointed into a fresh temporary folder.
    var home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()); var machine = Path.Combine(home, "machine");
    const string run = "software/microsoft/windows/currentversion/run", approved = "software/microsoft/windows/currentversion/explorer/startupapproved/";
    // The value named " " is expected to be left out of the items, yet skipped stays 0.
    Key(home, ".mono/registry/CurrentUser/" + run, "<value name=\"App\" type=\"string\">a.exe</value><value name=\" \" type=\"string\">b.exe</value>");
    Key(home, ".mono/registry/CurrentUser/" + approved + "run", "<value name=\"App\" type=\"bytearray\">AgAAAA==</value>");
    Key(machine, "LocalMachine/" + run, "<value name=\"Tool\" type=\"string\">t.exe</value><value name=\"Other\" type=\"string\">o.exe</value>");
    Key(machine, "LocalMachine/" + approved + "run", "<value name=\"Tool\" type=\"bytearray\">AwAAAA==</value>");
    // The entry under wow6432node is expected to be reported in group Run32 with its state from
    // the run32 approval key.
    Key(machine, "LocalMachine/software/wow6432node/microsoft/windows/currentversion/run", "<value name=\"Old\" type=\"string\">o.exe</value>");
    Key(machine, "LocalMachine/" + approved + "run32", "<value name=\"Old\" type=\"bytearray\">BwAAAA==</value>");
    var reply = (IDictionary)Run(new Dictionary<string, string> { { "HOME", home }, { "MONO_REGISTRY_PATH", machine } }, "pc.startup")[0];
    var items = ((object[])reply["items"]).Cast<IDictionary>().Select(item => item["name"] + " " + item["user"] + " " + item["group"] + " " + item["state"]);
    // Other has no approval value and is expected to show state unknown; ordering makes the check
    // independent of the program's listing order.
    Assert.Equal(new[] { "App True Run on", "Old False Run32 off", "Other False Run unknown", "Tool False Run off" }, items.OrderBy(item => item));
    Assert.Equal(0, reply["skipped"]);
  }

  [Fact]
  public void StartupSettingsOpensThePageThroughTheShell() {
    var opened = Temp(".opened", "");
    // Putting stubs/shell first on PATH makes the shell call reach the stub there, which records
    // what was opened in the SHELL_OPENED file.
    var reply = Run(new Dictionary<string, string> { { "PATH", Path.Combine(Root, "stubs/shell") + ":" + Environment.GetEnvironmentVariable("PATH") }, { "SHELL_OPENED", opened } }, "pc.startupSettings")[0];
    Assert.Equal(true, reply);
    Assert.Equal("ms-settings:startupapps\n", File.ReadAllText(opened));
  }

  [Fact]
  public void ScanRejectsRemoteFoldersAndStaleTokens() {
    // After JSON unescaping the path is \\server\share, a network share; token b was never
    // started, so scanMore reports it expired and scanCancel answers false.
    var replies = Run("pc.scan {\"token\":\"a\",\"path\":\"\\\\\\\\server\\\\share\"}", "pc.scanMore {\"token\":\"b\"}", "pc.scanCancel {\"token\":\"b\"}");
    Assert.Equal("Scegli una cartella su un’unità locale.", Error(replies[0]));
    Assert.Equal("Analisi scaduta. Riprova.", Error(replies[1]));
    Assert.Equal(false, replies[2]);
  }
}
