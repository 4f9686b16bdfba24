/*
 * Finds the update dongle's serial port by its USB vendor and product ids, by reading sysfs on
 * Linux or the USB registry entries on Windows, and gives null on other platforms or when the
 * search fails. Firmware offers come from the catalogue's JSON. They are downloaded and
 * sha256-checked into FirmwareFolder, or loaded from a local file, and each becomes a
 * BandFirmwarePackage. Updates and scans both claim the shared updating flag before opening the
 * dongle and clear it in a finally block, so only one dongle job runs at a time. An update first
 * resolves the band's radio address, from a scan for its tower address or as given, then hands the
 * package to the runner and reports one combined progress count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;

namespace windowsClubProject.Platform.BandFirmware;

/// <summary>
/// Puts new firmware on a band through the update dongle, an nRF52840 dongle on a serial port.
/// </summary>
public static class BandFirmwareUpdater
{
  private static readonly ILog log = LogManager.GetLogger(typeof(BandFirmwareUpdater));

  /// <summary>
  /// USB vendor and product ids of the dongle, matched as hex against sysfs PRODUCT lines and
  /// formatted into the Windows VID_/PID_ key prefix.
  /// </summary>
  private const int DongleVendor = 0x1915;
  private const int DongleProduct = 0x521A;

  /// <summary>
  /// 1 while the dongle is in use - it's one resource, claimed for a whole update or scan.
  /// </summary>
  private static int updating;

  /// <summary>Where downloaded firmware packages are kept.</summary>
  public static string FirmwareFolder => Path.Combine(AppPaths.Root, "Firmware");

  public const string CatalogueUrl = "https://static.firmware-catalogue.example/club-band-firmware/index.json";

  /// <summary>
  /// Read with Volatile so a polling thread sees the flag that Interlocked.Exchange sets and
  /// Volatile.Write clears in Update and ScanForBands.
  /// </summary>
  public static bool Updating => Volatile.Read(ref updating) == 1;

  /// <summary>The dongle's serial port, or null if nothing that might be one is plugged in.</summary>
  public static string FindDonglePort()
  {
    try
    {
      // Any other platform falls through to null without searching, and an exception from either
      // search is logged and also gives null.
      if (OperatingSystem.IsLinux()) return FindDonglePortLinux();
      if (OperatingSystem.IsWindows()) return FindDonglePortWindows();
    }
    catch (Exception ex)
    {
      // A machine we can't search is one the dongle can't help us with either, but say so.
      log.Info($"Couldn't look for the band firmware dongle: {ex.Message}");
    }
    return null;
  }

  // Linux: every ttyACM* names its USB device in uevent ("PRODUCT=1915/521a/...") - the dongle is
  // the nRF52840 dongle (1915:521a).
  private static string FindDonglePortLinux()
  {
    const string sys = "/sys/class/tty";
    if (!Directory.Exists(sys)) return null;
    // Ports are tried sorted by name, so with two dongles plugged in the first match in that order
    // wins; a port whose uevent can't be read is skipped.
    foreach (var port in Directory.GetFileSystemEntries(sys, "ttyACM*").OrderBy(t => t))
    {
      var uevent = ReadTrim(Path.Combine(port, "device", "uevent"));
      if (uevent == null || !IsDongle(uevent)) continue;
      // The sysfs entry's file name is the device node's name, so /sys/class/tty/ttyACM0 gives
      // /dev/ttyACM0.
      return "/dev/" + Path.GetFileName(port);
    }
    return null;
  }

  /// <summary>Whether this ttyACM port's uevent says it belongs to the nRF52840 dongle.</summary>
  public static bool IsDongle(string uevent)
  {
    // Only the first PRODUCT= line decides, and a uevent without one is never the dongle.
    foreach (var line in uevent.Split('\n'))
    {
      if (!line.StartsWith("PRODUCT=", StringComparison.Ordinal)) continue;
      // For PRODUCT=1915/521a/100 the text after the 8-character prefix splits into 1915, 521a and
      // 100. The first two parse as hex to 0x1915 and 0x521A and match, and any further fields are
      // ignored.
      var ids = line[8..].Trim().Split('/');
      return ids.Length >= 2
        && int.TryParse(ids[0], NumberStyles.HexNumber, null, out var vendor) && vendor == DongleVendor
        && int.TryParse(ids[1], NumberStyles.HexNumber, null, out var product) && product == DongleProduct;
    }
    return false;
  }

  private static string ReadTrim(string path)
  {
    // Any read failure, such as a missing uevent file, becomes null so the caller passes over that
    // port.
    try { return File.ReadAllText(path).Trim(); }
    catch { return null; }
  }

  // Windows: each USB device entry in the registry names its serial port, so a COM port listed
  // under the dongle's USB id is the dongle.
  [System.Runtime.Versioning.SupportedOSPlatform("windows")]
  private static string FindDonglePortWindows()
  {
    // Only ports that exist right now count, so a registry entry left by a dongle plugged in
    // earlier on another port isn't returned.
    var ports = SerialPort.GetPortNames();
    using var usb = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
    if (usb == null) return null;
    // Gives VID_1915&PID_521A. Device key names starting with it are matched case-insensitively,
    // including keys with more text after the product id.
    var id = $"VID_{DongleVendor:X4}&PID_{DongleProduct:X4}";
    foreach (var device in usb.GetSubKeyNames().Where(n => n.StartsWith(id, StringComparison.OrdinalIgnoreCase)))
    {
      using var dev = usb.OpenSubKey(device);
      foreach (var instance in dev?.GetSubKeyNames() ?? Array.Empty<string>())
      {
        // An instance's Device Parameters key holds the PortName its COM port was given, and a
        // missing key or value gives null and is passed over.
        using var parameters = dev.OpenSubKey(instance + @"\Device Parameters");
        if (parameters?.GetValue("PortName") is string com && ports.Contains(com, StringComparer.OrdinalIgnoreCase))
          return com;
      }
    }
    return null;
  }

  /// <summary>
  /// The firmware packages on offer (the catalogue's index.json). A plain HTTP GET; throws if
  /// you're offline.
  /// </summary>
  public static async Task<List<BandFirmwareOffer>> GetCatalogueAsync(CancellationToken cancel = default)
    => ParseCatalogue(await MelvizaHttp.Client.GetStringAsync(CatalogueUrl, cancel));

  public static List<BandFirmwareOffer> ParseCatalogue(string json)
  {
    var offers = new List<BandFirmwareOffer>();
    // A missing packages array gives an empty list. Entries with no file, or with a sha256 that
    // isn't 64 characters after trimming, are skipped rather than failing the whole catalogue.
    foreach (JObject package in (JArray)JObject.Parse(json)["packages"] ?? new JArray())
    {
      var file = (string)package["file"];
      // Hex letters are case-free; anything that isn't a sha256 sum isn't trusted to be one.
      var sha = ((string)package["sha256"] ?? "").Trim().ToLowerInvariant();
      if (string.IsNullOrWhiteSpace(file) || sha.Length != 64) continue;
      // The name falls back to the file's own name and the version to null when the catalogue
      // leaves them out.
      offers.Add(new BandFirmwareOffer((string)package["name"] ?? Path.GetFileName(file), (int?)package["version"], file, sha));
    }
    return offers;
  }

  /// <summary>
  /// The package itself: download it, check it against the catalogue's sha256 (a damaged or
  /// swapped file never reaches a band), keep it in the Firmware folder and load it. A package
  /// already in the folder and unchanged isn't downloaded again.
  /// </summary>
  public static async Task<BandFirmwarePackage> DownloadAsync(BandFirmwareOffer offer, CancellationToken cancel = default)
  {
    // A relative file is resolved against the catalogue's URL, so band-12.zip is fetched from the
    // same folder as index.json, and an absolute URL is used as it stands.
    var uri = new Uri(new Uri(CatalogueUrl), offer.File);
    Directory.CreateDirectory(FirmwareFolder);
    // Only the last path segment is kept, so every package lands directly in FirmwareFolder, and
    // two offers with the same file name share one local file.
    var path = Path.Combine(FirmwareFolder, Path.GetFileName(uri.LocalPath));
    // A cached file is reused only while its hash still equals the offer's; otherwise it is
    // downloaded again and overwritten.
    if (!File.Exists(path) || Sha256(path) != offer.Sha256)
    {
      log.Info($"Downloading band firmware '{offer.Name}' from {uri}");
      var bytes = await MelvizaHttp.Client.GetByteArrayAsync(uri, cancel);
      // The bytes are hashed before they are written, so a bad download throws and leaves whatever
      // was on disk untouched.
      if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant() != offer.Sha256)
        throw new InvalidDataException("the downloaded firmware is damaged (checksum doesn't match); try again");
      await File.WriteAllBytesAsync(path, bytes, cancel);
    }
    var firmware = new BandFirmwarePackage(offer.Name, path, offer.Version, DfuPackage.Load(path));
    log.Info($"Band firmware ready: {firmware.Describe()}");
    return firmware;
  }

  /// <summary>A firmware package loaded from a file rather than the catalogue.</summary>
  public static BandFirmwarePackage LoadFile(string path)
  {
    var package = DfuPackage.Load(path);
    // The version is the last number in the file's name, if it has one.
    var match = System.Text.RegularExpressions.Regex.Match(Path.GetFileNameWithoutExtension(path), @"(\d+)(?!.*\d)");
    int? version = match.Success && int.TryParse(match.Value, out var v) ? v : null;
    var firmware = new BandFirmwarePackage(Path.GetFileName(path), path, version, package);
    log.Info($"Band firmware from file: {firmware.Describe()}");
    return firmware;
  }

  private static string Sha256(string path)
  {
    using var stream = File.OpenRead(path);
    // Lower-case hex, the same form ParseCatalogue stores, so the two compare as plain strings.
    return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
  }

  /// <summary>
  /// Puts the firmware on the band with the given tower address, found by a short scan first.
  /// Synchronous and blocking: call it off the UI thread. cancel is handed to the scan and the update.
  /// </summary>
  public static void UpdateBand(string towerAddress, BandFirmwarePackage firmware, Action<string> progressLog,
    Action<long, long> progress, CancellationToken cancel)
    => Update(
      (dongle, log) => FindBand(dongle, towerAddress, log, cancel),
      towerAddress, firmware, progressLog, progress, cancel);

  /// <summary>
  /// Same as UpdateBand but for a band at a known radio address, such as one heard in a scan.
  /// </summary>
  public static void UpdateBand(DfuAddress address, BandFirmwarePackage firmware, Action<string> progressLog,
    Action<long, long> progress, CancellationToken cancel)
    => Update(
      (_, _) => address,
      address.ToString(), firmware, progressLog, progress, cancel);

  /// <summary>
  /// target turns the open dongle into the band's address, either by scanning for the tower address
  /// or by returning a known one; label only names the band in the final report.
  /// </summary>
  private static void Update(Func<DfuDongle, Action<string>, DfuAddress> target, string label,
    BandFirmwarePackage firmware, Action<string> progressLog, Action<long, long> progress, CancellationToken cancel)
  {
    // One dongle, one job at a time, and the background download is paused for as long as the
    // update takes. Interlocked.Exchange makes the check and the claim one step, so two threads
    // can't both think they've got it.
    if (Interlocked.Exchange(ref updating, 1) == 1)
      throw new InvalidOperationException("the dongle is busy");
    // Kept so the finally block can restore the pause: if it was already long.MaxValue it stays
    // so, and otherwise it is set to the current time in milliseconds.
    var releaseHid = DownloadManager.HIDPauseDownload;
    try
    {
      DownloadManager.HIDPauseDownload = long.MaxValue;
      // Looked up inside the try, so a missing dongle still clears the busy flag and the pause.
      var port = FindDonglePort() ?? throw new DongleException("the firmware update dongle isn't plugged in");
      // Each message goes to the log and, when a callback was given, to the caller.
      void report(string text) { log.Info("Band firmware: " + text); progressLog?.Invoke(text); }
      report("Dongle on " + port);
      using (var dongle = DfuDongle.Open(port, report))
      {
        report($"Dongle firmware {dongle.Info.Firmware}, protocol {dongle.Info.Protocol}");
        // Called with the dongle already open, because finding a band by its tower address needs a
        // scan on it.
        var address = target(dongle, report);
        // One overall progress across all the package's images, rather than restarting for every image.
        var total = firmware.Package.Images.Sum(i => (long)i.Bin.Length);
        long before = 0; int lastImage = 0;
        var runner = new DfuRunner(dongle, firmware.Package, address,
          prn: 8, log: report, progress: (index, count, name, done, size) =>
          {
            // When the runner moves to the next image, the finished image's length is added to
            // before. With images of 100 and 50 bytes the total is 150, and 20 bytes into the
            // second image reports 120 of 150.
            if (index != lastImage) { before += firmware.Package.Images[lastImage].Bin.Length; lastImage = index; }
            progress?.Invoke(before + done, total);
          }, cancel: cancel);
        // The success report follows only if Run returns. A throw still closes the dongle through
        // using and reaches the finally block.
        runner.Run();
        report($"Band {label} updated to {firmware.Describe()}");
      }
    }
    finally
    {
      DownloadManager.HIDPauseDownload = releaseHid == long.MaxValue ? long.MaxValue : DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
      Volatile.Write(ref updating, 0);
    }
  }

  /// <summary>
  /// Reports each device the dongle hears: once when it's first heard, and again when its name
  /// first arrives. cancel ends the scan early.
  /// Synchronous and blocking: call it off the UI thread.
  /// </summary>
  public static void ScanForBands(int seconds, Action<ScannedBand> found, Action<string> progressLog, CancellationToken cancel)
  {
    // Claims the same flag as Update, so a scan and an update never share the dongle.
    if (Interlocked.Exchange(ref updating, 1) == 1)
      throw new InvalidOperationException("the dongle is busy");
    try
    {
      var port = FindDonglePort() ?? throw new DongleException("the firmware update dongle isn't plugged in");
      using var dongle = DfuDongle.Open(port, text => log.Info("Band firmware: " + text));
      // Together with heard, this reports each address at most twice: once when it is first heard,
      // and once when a report first carries a non-empty name. If the first report already has a
      // name, that is a single call.
      var named = new HashSet<DfuAddress>();
      var heard = new HashSet<DfuAddress>();
      using var stopped = new ManualResetEventSlim(false);
      void onEvent(byte? type, byte[] payload)
      {
        // The end event lets the wait below return before its timeout.
        if (type == DfuProtocol.EvtScanStopped) { stopped.Set(); return; } // GAP_END
        if (type != DfuProtocol.EvtAdvReport) return;                    // GAP_ADV_REPORT
        var report = DfuAdvReport.Parse(payload);
        var firstHeard = heard.Add(report.Address);
        var gotName = report.Name.Length > 0 && named.Add(report.Address);
        if (firstHeard || gotName)
          found(new ScannedBand(report.Address, report.Name, report.Rssi, report.HasDfuService));
      }
      dongle.Event += onEvent;
      try
      {
        progressLog?.Invoke($"Scanning for {seconds} s...");
        dongle.ScanStart(seconds);
        // The wait allows two seconds past the scan length for the end event. A timeout and a
        // cancel both just end the wait, so the scan is still stopped and the count reported.
        try { stopped.Wait(TimeSpan.FromSeconds(seconds + 2), cancel); }
        catch (OperationCanceledException) { }
      }
      finally
      {
        dongle.Event -= onEvent;
        try { dongle.ScanStop(); } catch (DongleException) { /* already off, or the dongle's gone */ }
      }
      progressLog?.Invoke($"Scan finished: {heard.Count} devices heard");
    }
    finally
    {
      Volatile.Write(ref updating, 0);
    }
  }

  /// <summary>
  /// Finds the band to put the firmware on: a short scan for the tower address, in either byte
  /// order, answering as its app or in its bootloader. A band heard in its bootloader is targeted
  /// on its app address.
  /// </summary>
  private static DfuAddress FindBand(DfuDongle dongle, string towerAddress, Action<string> log, CancellationToken cancel)
  {
    // Every address the band may answer on: the tower address in either byte order, each as the
    // app and as its bootloader.
    // address -> (bool reversed, bool bootloader)
    var hex = towerAddress.Replace(":", "-").ToUpperInvariant();
    // Four keys: for aa:bb:cc:dd:ee:ff, hex is AA-BB-CC-DD-EE-FF. Both it and FF-EE-DD-CC-BB-AA
    // are added as app addresses, each with its Bootloader() address beside it.
    var app = new Dictionary<string, (bool reversed, bool bootloader)>();
    foreach (var reversed in new[] { false, true })
    {
      var addr = DfuAddress.Parse(reversed ? string.Join("-", hex.Split('-').Reverse()) : hex);
      app[addr.ToString()] = (reversed, false);
      app[addr.Bootloader().ToString()] = (reversed, true);
    }
    DfuAddress found = null;
    string how = "";
    using var seen = new ManualResetEventSlim(false);
    log("Looking for band " + hex + "...");
    Action<byte?, byte[]> onEvent = (type, payload) =>
    {
      // Only the first matching report is used, and later reports are ignored once found is set.
      if (type != DfuProtocol.EvtAdvReport || found != null) return; // GAP_ADV_REPORT
      var report = DfuAdvReport.Parse(payload);
      if (!app.TryGetValue(report.Address.ToString(), out var match)) return;
      how = (match.reversed ? "reversed byte order" : "same byte order") + (match.bootloader ? ", in its bootloader" : "");
      if (match.bootloader)
      {
        // Heard on the bootloader address: the update targets the app address, one less in the
        // first byte.
        var raw = (byte[])report.Address.Raw.Clone();
        // The byte cast wraps, so a first byte of 0x00 becomes 0xFF. The change is made on a
        // clone, so the report's own address is left as it was.
        raw[0] = (byte)(raw[0] - 1);
        found = new DfuAddress(report.Address.Type, raw);
      }
      else found = report.Address;
      seen.Set();
    };
    dongle.Event += onEvent;
    try
    {
      dongle.ScanStart(10);
      // Waits one second past the 10 s scan. A timeout leaves found null and leads to the
      // not-found error below, while a cancel throws OperationCanceledException out of this method
      // after the scan is stopped.
      seen.Wait(TimeSpan.FromSeconds(11), cancel);
    }
    finally
    {
      dongle.Event -= onEvent;
      try { dongle.ScanStop(); } catch (DongleException) { /* already out of the scan, or the dongle's gone */ }
    }
    if (found == null)
      throw new DongleException($"band {hex} wasn't found by the dongle. Keep the band close to the dongle and try again.");
    log($"Found band at {found} (address type {found.Type}, {how} as the tower)");
    return found;
  }
}
