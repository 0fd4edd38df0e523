/*
 * Answers "pc." actions with facts read from WMI, drive info, the registry, startup folders and
 * the native WLAN API, and by walking a folder tree. Dispatch checks the prefix against
 * Edition.Group, then Pc picks a handler, and most handlers build a fresh result on each call. The
 * folder scan is the only shared state. It is a single PcWalker guarded by pcScanGate, created by
 * "pc.scan", advanced in time-boxed slices by each scan call with the same token, and released
 * when it finishes, fails or is cancelled. Unreadable data mostly becomes empty rows, nulls or
 * counters rather than errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

internal class Bridge {
  /// <summary>
  /// Serializes every scan action so only one call at a time reads or replaces pcWalker.
  /// </summary>
  readonly object pcScanGate = new object();
  /// <summary>
  /// Holds the scan in progress, or null. Each "pc.scan" replaces it, which makes tokens from
  /// earlier scans stale.
  /// </summary>
  PcWalker pcWalker;
  /// <summary>
  /// Any action without the "pc." prefix, or any action when Edition.Group is neither "pc" nor
  /// "all", throws InvalidOperationException.
  /// </summary>
  public object Dispatch(string action, Dictionary<string, object> args) {
    if (action.StartsWith("pc.") && (Edition.Group == "pc" || Edition.Group == "all")) return Pc(action, args);
    throw new InvalidOperationException("Azione non disponibile.");
  }

  object Pc(string action, Dictionary<string, object> args) {
    switch (action) {
      case "pc.info": return PcInfo();
      case "pc.battery": return PcBattery();
      case "pc.wifi": return PcWifi();
      case "pc.startup": return PcStartup();
      case "pc.startupSettings":
        // Opens the settings page through the shell and returns true without waiting for it.
        Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
        return true;
      case "pc.scan":
      case "pc.scanMore":
      case "pc.scanCancel":
        return PcScan(action, args);
    }
    throw new InvalidOperationException("Operazione PC sconosciuta.");
  }

  /// <summary>
  /// Holds one WMI row keyed by the requested property names. Text turns a missing or null value
  /// into "".
  /// </summary>
  class PcRow : Dictionary<string, object> {
    public string Text(string name) {
      object value;
      return TryGetValue(name, out value) ? Convert.ToString(value).Trim() : "";
    }

    public long? Number(string name) {
      long value;
      // Accepts only non-negative integers other than 4294967295. For example, "5000" gives 5000,
      // while "4294967295", "-1" or "" give null.
      return long.TryParse(Text(name), out value) && value >= 0 && value != uint.MaxValue ? (long?)value : null;
    }
  }

  /// <summary>
  /// Builds the query text from the comma list, so the fields must be plain property names with no
  /// spaces, because the same split names index each result. The four caught failures return
  /// whatever rows were read so far, possibly none.
  /// </summary>
  static List<PcRow> PcRead(string table, string fields, string scope = @"root\cimv2") {
    var rows = new List<PcRow>();
    try {
      var names = fields.Split(',');
      // A forward-only enumeration with a five-second timeout limits how long a slow provider can
      // hold the request.
      using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery("SELECT " + fields + " FROM " + table), new EnumerationOptions { Rewindable = false, ReturnImmediately = true, Timeout = TimeSpan.FromSeconds(5) }))
      using (var found = searcher.Get())
        foreach (ManagementBaseObject item in found) using (item) {
          var row = new PcRow();
          // Strings are trimmed here, and other values are kept as WMI returns them.
          foreach (var name in names) { var value = item[name]; row[name] = value is string ? ((string)value).Trim() : value; }
          rows.Add(row);
        }
    } catch (ManagementException) {
    } catch (UnauthorizedAccessException) {
    } catch (COMException) {
    } catch (TimeoutException) {}
    return rows;
  }

  static object PcInfo() {
    var disks = new List<object>();
    // A drive that throws while being read is skipped. Only fixed, ready drives are listed, with
    // sizes in bytes.
    foreach (var drive in DriveInfo.GetDrives()) try {
      if (drive.DriveType == DriveType.Fixed && drive.IsReady) disks.Add(new { name = drive.Name, format = drive.DriveFormat, size = drive.TotalSize, free = drive.AvailableFreeSpace });
    } catch (IOException) {
    } catch (UnauthorizedAccessException) {}
    // Classes read with FirstOrDefault give one row or null, and the others give lists. "disks"
    // holds the WMI physical drives, while "volumes" holds the DriveInfo list built above.
    return new {
      machine = PcRead("Win32_ComputerSystem", "Manufacturer,Model,TotalPhysicalMemory").FirstOrDefault(),
      os = PcRead("Win32_OperatingSystem", "Caption,Version,BuildNumber,OSArchitecture,FreePhysicalMemory,TotalVisibleMemorySize").FirstOrDefault(),
      cpu = PcRead("Win32_Processor", "Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed"),
      ram = PcRead("Win32_PhysicalMemory", "Capacity,Speed,ConfiguredClockSpeed"),
      gpu = PcRead("Win32_VideoController", "Name,DriverVersion"),
      disks = PcRead("Win32_DiskDrive", "Model,Size,InterfaceType"),
      board = PcRead("Win32_BaseBoard", "Manufacturer,Product").FirstOrDefault(),
      bios = PcRead("Win32_BIOS", "Manufacturer,SMBIOSBIOSVersion").FirstOrDefault(),
      volumes = disks
    };
  }

  static object PcBattery() {
    // The root\wmi classes are joined by InstanceName. Win32_Battery has no such key and only
    // serves as a fallback.
    var basic = PcRead("Win32_Battery", "Name,EstimatedChargeRemaining,DesignCapacity,FullChargeCapacity");
    var specs = PcRead("BatteryStaticData", "InstanceName,DesignedCapacity,Capabilities", @"root\wmi");
    var full = PcRead("BatteryFullChargedCapacity", "InstanceName,FullChargedCapacity", @"root\wmi");
    var status = PcRead("BatteryStatus", "InstanceName,RemainingCapacity,Charging,Discharging", @"root\wmi");
    var cycles = PcRead("BatteryCycleCount", "InstanceName,CycleCount", @"root\wmi");
    return PcBatteryPacks(basic, specs, full, status, cycles);
  }

  static List<object> PcBatteryPacks(List<PcRow> basic, List<PcRow> specs, List<PcRow> full, List<PcRow> status, List<PcRow> cycles) {
    var packs = new List<object>();
    // Pack ids are the case-insensitive union of InstanceNames from specs, full and status. Cycle
    // rows alone never create a pack.
    var ids = specs.Concat(full).Concat(status).Select(r => r.Text("InstanceName")).Where(s => s != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    if (ids.Count > 0) foreach (var id in ids) {
      // Returns the first row with a matching instance, or an empty row so that every Number on it
      // gives null.
      Func<List<PcRow>, PcRow> by = rows => rows.FirstOrDefault(r => string.Equals(r.Text("InstanceName"), id, StringComparison.OrdinalIgnoreCase)) ?? new PcRow();
      // A Win32_Battery row cannot be matched to an instance, so it is borrowed only when there is
      // exactly one pack and one basic row. Otherwise name is "" and charge is null.
      var spec = by(specs); var st = by(status); var basicPack = ids.Count == 1 && basic.Count == 1 ? basic[0] : new PcRow();
      // When Capabilities has bit 0x40000000 set, the pack is marked relative and its capacities
      // are never replaced from Win32_Battery.
      var relative = ((spec.Number("Capabilities") ?? 0) & 0x40000000L) != 0;
      var fullCapacity = by(full).Number("FullChargedCapacity");
      var design = spec.Number("DesignedCapacity");
      // The test !(x > 0) is also true for null. For example, a missing FullChargedCapacity with a
      // basic FullChargeCapacity of 42000 gives full = 42000.
      if (!relative && !(fullCapacity > 0)) fullCapacity = basicPack.Number("FullChargeCapacity");
      if (!relative && !(design > 0)) design = basicPack.Number("DesignCapacity");
      packs.Add(new {
        name = basicPack.Text("Name"),
        design = design,
        full = fullCapacity,
        relative = relative,
        remaining = st.Number("RemainingCapacity"),
        charge = basicPack.Number("EstimatedChargeRemaining"),
        cycles = by(cycles).Number("CycleCount"),
        charging = st.Text("Charging") == "True",
        discharging = st.Text("Discharging") == "True"
      });
    }
    // With no instances, each Win32_Battery row becomes a shorter entry without remaining, cycles
    // or charging flags.
    if (ids.Count == 0) foreach (var pack in basic) packs.Add(new { name = pack.Text("Name"), design = pack.Number("DesignCapacity"), full = pack.Number("FullChargeCapacity"), charge = pack.Number("EstimatedChargeRemaining") });
    return packs;
  }

  /// <summary>
  /// Reads the first byte of the value named after the entry under StartupApproved\group in the
  /// same hive. 0x02 or 0x06 gives "on", 0x03 or 0x07 gives "off", and anything else, or a missing
  /// key or value, gives "unknown".
  /// </summary>
  static string PcApproval(RegistryKey root, string group, string name) {
    using (var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + group)) {
      var value = key == null ? null : key.GetValue(name) as byte[];
      if (value == null || value.Length == 0) return "unknown";
      if (value[0] == 0x02 || value[0] == 0x06) return "on";
      if (value[0] == 0x03 || value[0] == 0x07) return "off";
      return "unknown";
    }
  }

  static object PcStartup() {
    var commands = new List<object>(); var incomplete = 0;
    // true means the current user (HKCU Run and the per-user Startup folder). false means the
    // machine (HKLM Run and Run32, and the common Startup folder).
    foreach (var user in new[] { true, false }) {
      var hive = user ? Registry.CurrentUser : Registry.LocalMachine;
      foreach (var group in user ? new[] { "Run" } : new[] { "Run", "Run32" }) {
        // Run32 maps to the WOW6432Node path and is also passed to PcApproval as the group name.
        var path = group == "Run" ? @"Software\Microsoft\Windows\CurrentVersion\Run" : @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        // Blank value names are skipped. A read failure adds one to skipped for that group, and
        // entries added before the failure stay in the list.
        try { using (var key = hive.OpenSubKey(path)) if (key != null) foreach (var name in key.GetValueNames()) if (!string.IsNullOrWhiteSpace(name)) commands.Add(new { name, user, group, state = PcApproval(hive, group, name) }); } catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is IOException) { incomplete++; }
      }
      try {
        var folderKind = user ? Environment.SpecialFolder.Startup : Environment.SpecialFolder.CommonStartup;
        var folder = Environment.GetFolderPath(folderKind, Environment.SpecialFolderOption.DoNotVerify);
        // The folder is read only when it sits on a local drive. Hidden and system files are left
        // out. Approval is looked up by full file name, while the shown name drops the extension.
        if (PcLocalPath(folder) && Directory.Exists(folder)) foreach (var item in new DirectoryInfo(folder).EnumerateFiles()) if ((item.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0) commands.Add(new { name = Path.GetFileNameWithoutExtension(item.Name), user, group = "StartupFolder", state = PcApproval(hive, "StartupFolder", item.Name) });
      } catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is IOException) { incomplete++; }
    }
    return new { items = commands, skipped = incomplete };
  }

  /// <summary>
  /// Each import returns a Win32 error code, where 0 means success.
  /// </summary>
  static class PcWlan {
    [DllImport("wlanapi.dll")] internal static extern uint WlanOpenHandle(uint version, IntPtr reserved, out uint negotiated, out IntPtr handle);
    [DllImport("wlanapi.dll")] internal static extern uint WlanCloseHandle(IntPtr handle, IntPtr reserved);
    [DllImport("wlanapi.dll")] internal static extern uint WlanEnumInterfaces(IntPtr handle, IntPtr reserved, out IntPtr list);
    [DllImport("wlanapi.dll")] internal static extern uint WlanQueryInterface(IntPtr handle, ref Guid id, uint opcode, IntPtr reserved, out uint size, out IntPtr data, IntPtr valueType);
    [DllImport("wlanapi.dll")] internal static extern void WlanFreeMemory(IntPtr data);
    /// <summary>
    /// Tries the two opcodes in order and returns the first usable value from 0 to 100, or null.
    /// Each returned buffer is freed in finally.
    /// </summary>
    internal static int? Quality(IntPtr handle, Guid id) {
      uint[] opcodes = { 19, 0x10000102 };
      foreach (var opcode in opcodes) {
        uint size; IntPtr data;
        var result = WlanQueryInterface(handle, ref id, opcode, IntPtr.Zero, out size, out data, IntPtr.Zero);
        if (result != 0 || data == IntPtr.Zero) continue;
        try {
          // Reads the int at offset 4 of a buffer of at least 8 bytes, and accepts it only if it
          // lies from 0 to 100.
          if (opcode == 19 && size >= 8) { var v = Marshal.ReadInt32(data, 4); if (v >= 0 && v <= 100) return v; }
          // Values from -130 to -1 are mapped as (dbm + 100) * 2 and clamped. For example, -70
          // gives 60, -40 gives 120 and then 100, and -110 gives -20 and then 0.
          if (opcode == 0x10000102 && size >= 4) { var dbm = Marshal.ReadInt32(data); if (dbm < 0 && dbm >= -130) return Math.Max(0, Math.Min(100, (dbm + 100) * 2)); }
        } finally { WlanFreeMemory(data); }
      }
      return null;
    }

    /// <summary>
    /// The sequential layout matches the list entries PcWifi copies: a GUID, a 256-character
    /// description and a state int.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Adapter { public Guid id; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string description; public int state; }
  }

  static object PcWifi() {
    IntPtr handle = IntPtr.Zero, list = IntPtr.Zero;
    try {
      uint negotiated;
      // Any failure to open or enumerate throws. The finally block still releases whatever handle
      // or list was obtained.
      if (PcWlan.WlanOpenHandle(2, IntPtr.Zero, out negotiated, out handle) != 0 || PcWlan.WlanEnumInterfaces(handle, IntPtr.Zero, out list) != 0 || list == IntPtr.Zero)
        throw new InvalidOperationException("Servizio Wi-Fi non disponibile. Verifica che il servizio WLAN sia attivo.");
      // The list starts with the entry count, and entries begin at offset 8. For example, entry 1
      // starts at list + 8 + SizeOf(Adapter).
      int count = Marshal.ReadInt32(list);
      var adapters = new List<object>();
      for (int i = 0; i < count; i++) {
        var pointer = IntPtr.Add(list, 8 + i * Marshal.SizeOf(typeof(PcWlan.Adapter)));
        var adapter = (PcWlan.Adapter)Marshal.PtrToStructure(pointer, typeof(PcWlan.Adapter));
        adapters.Add(new {
          name = adapter.description,
          connected = adapter.state == 1,
          quality = adapter.state == 1 ? PcWlan.Quality(handle, adapter.id) : (int?)null
        });
      }
      return adapters;
    } catch (DllNotFoundException) { throw new InvalidOperationException("Il supporto Wi-Fi di Windows non è installato.");
    } finally { if (list != IntPtr.Zero) PcWlan.WlanFreeMemory(list); if (handle != IntPtr.Zero) PcWlan.WlanCloseHandle(handle, IntPtr.Zero); }
  }

  /// <summary>
  /// Size is in bytes. For a folder, it grows as its files and finished subfolders are added.
  /// </summary>
  class PcEntry { public string path; public long size; }
  /// <summary>
  /// The enumerator is created lazily and disposed when the folder completes or the walker is
  /// disposed.
  /// </summary>
  class PcFolder : PcEntry, IDisposable { public IEnumerator<FileSystemInfo> iterator; public void Dispose() { if (iterator != null) iterator.Dispose(); } }

  /// <summary>
  /// Walks depth-first with an explicit stack, so each Step handles one entry and the walk can
  /// pause between calls. The root sits at the bottom of the stack, and the top is the folder being
  /// read.
  /// </summary>
  class PcWalker : IDisposable {
    public string token;
    public readonly Stack<PcFolder> active = new Stack<PcFolder>();
    public readonly List<PcEntry> files = new List<PcEntry>();
    public readonly List<PcEntry> folders = new List<PcEntry>();
    public int skipped, links, fileCount, folderCount;
    public long total;

    /// <summary>
    /// Keeps the list in descending size order, capped at 100 entries. Equal sizes go after
    /// existing ones, and a full list ignores sizes at or below its last entry. For example, with a
    /// full list ending at 10 bytes, a size of 50 is inserted and index 100 is then removed.
    /// </summary>
    static void Include(List<PcEntry> list, string path, long size) {
      var count = list.Count;
      if (count >= 100 && size <= list[count - 1].size) return;
      var at = count;
      while (at > 0 && size > list[at - 1].size) at--;
      list.Insert(at, new PcEntry { path = path, size = size });
      if (count >= 100) list.RemoveAt(count);
    }

    /// <summary>
    /// Adds the finished folder's total to its parent, so sizes roll up. When one folder remains
    /// after the pop, the popped folder was a direct child of the root. As a result, "folders"
    /// ranks the root's immediate subfolders by recursive size.
    /// </summary>
    void Complete() {
      var folder = active.Pop();
      folder.Dispose();
      if (active.Count > 0) active.Peek().size += folder.size;
      if (active.Count == 1) Include(folders, folder.path, folder.size);
    }

    public void Step() {
      var folder = active.Peek();
      bool more = false;
      try {
        // A folder that cannot be opened fails here while more is still false, so the catch
        // completes it with the size gathered so far.
        if (folder.iterator == null) folder.iterator = new DirectoryInfo(folder.path).EnumerateFileSystemInfos().GetEnumerator();
        more = folder.iterator.MoveNext();
        if (!more) { Complete(); return; }
        var item = folder.iterator.Current;
        // Reparse points and offline items are only counted. They are never sized or entered, so
        // links cannot lead the walk into loops.
        if ((item.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0) { links++; return; }
        var file = item as FileInfo;
        if (file != null) {
          var length = file.Length;
          total += length;
          folder.size += length;
          fileCount++;
          // Skips the Include call for files too small to enter a full list.
          if (files.Count < 100 || length > files[files.Count - 1].size) Include(files, file.FullName, length);
        } else {
          // The next Step reads the new subfolder before returning to the parent.
          active.Push(new PcFolder { path = item.FullName });
          folderCount++;
        }
      } catch (Exception e) {
        // Other exception types reach PcScan, which discards the walker. A failure after a
        // successful MoveNext skips just that item, while a failure before it completes the folder
        // so the walk never stalls.
        if (!(e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException || e is ArgumentException || e is NotSupportedException)) throw;
        skipped++;
        if (!more) Complete();
      }
    }

    /// <summary>
    /// Releases every pending enumerator on the stack.
    /// </summary>
    public void Dispose() { while (active.Count > 0) active.Pop().Dispose(); }
  }

  /// <summary>
  /// Accepts only "X:\" paths on fixed, removable or RAM drives. For example, "D:\Data" on a fixed
  /// drive passes, while "\\server\share" and relative paths fail.
  /// </summary>
  static bool PcLocalPath(string path) {
    if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || path[1] != ':' || path[2] != '\\') return false;
    var driveType = new DriveInfo(Path.GetPathRoot(path)).DriveType;
    return driveType == DriveType.Fixed || driveType == DriveType.Removable || driveType == DriveType.Ram;
  }

  object PcScan(string action, Dictionary<string, object> args) {
    // Every scan action needs "token". A missing key throws KeyNotFoundException from the
    // dictionary indexer.
    var token = Convert.ToString(args["token"]);
    lock (pcScanGate) {
      if (action == "pc.scan") {
        var path = Convert.ToString(args["path"]);
        if (!PcLocalPath(path)) throw new InvalidOperationException("Scegli una cartella su un’unità locale.");
        var root = new DirectoryInfo(Path.GetFullPath(path));
        if (!root.Exists) throw new InvalidOperationException("Cartella non disponibile.");
        // Checks the root and every ancestor, and rejects the request if any of them is a reparse
        // point.
        for (var parent = root; parent != null; parent = parent.Parent)
          if ((parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Scegli una cartella locale senza collegamenti o reindirizzamenti.");
        // A new scan discards the previous one, whichever caller started it.
        if (pcWalker != null) pcWalker.Dispose();
        pcWalker = new PcWalker { token = token };
        pcWalker.active.Push(new PcFolder { path = root.FullName });
      }
      var walker = pcWalker;
      // With a stale or unknown token, cancel returns false and the other actions throw.
      if (walker == null || walker.token != token) {
        if (action == "pc.scanCancel") return false;
        throw new InvalidOperationException("Analisi scaduta. Riprova.");
      }
      try {
        if (action == "pc.scanCancel") return true;
        var turn = Stopwatch.StartNew();
        while (walker.active.Count > 0 && turn.ElapsedMilliseconds < 180) walker.Step();
        var done = walker.active.Count == 0;
        // The top lists are sent only once the scan is done, which keeps progress replies small.
        return new { done, total = walker.total, fileCount = walker.fileCount, folderCount = walker.folderCount, skipped = walker.skipped, links = walker.links, files = done ? walker.files : null, folders = done ? walker.folders : null };
      } catch { walker.Dispose(); pcWalker = null; throw;
      } finally { if (walker.active.Count == 0 || action == "pc.scanCancel") { walker.Dispose(); pcWalker = null; } }
    }
  }
}
