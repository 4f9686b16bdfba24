/*
 * Builds the firmware-update screen and runs all of its logic on the UI thread. A two-second timer
 * refreshes the dongle status and the list of bands on the tower. A scan fills a second list from
 * the bands the updater reports, and an update sends the chosen package to the selected band.
 * Scans and updates run inside Task.Run and post their callbacks back through Dispatcher.UIThread,
 * so the scanned dictionary and the controls are only changed on the UI thread. SetBusy brackets
 * each job and locks the controls. MK4 Boot chains the steps: it restarts a tower band, scans
 * until that band's bootloader address appears, then updates it and goes back to the tower view.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using windowsClubProject;
using windowsClubProject.Platform.BandFirmware;

namespace BribeRo.App.Views;

/// <summary>Updates the firmware in the wristbands, one band at a time, with the firmware update dongle. Two ways of finding a band: a scan for bands (MK3 ones, or one an MK4 band is restarted into with MK4 Boot) or the band currently on the tower.</summary>
public sealed class BandFirmwareTab
{
    /// <summary>
    /// Records MK4 Boot sends and the start or failure of each update, alongside the log shown on
    /// screen.
    /// </summary>
    static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BandFirmwareTab));
    readonly Window owner;
    /// <summary>
    /// Starts when the window opens and stops when it closes; each tick runs Refresh.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };

    readonly TextBlock dongleLabel = Ui.Label("Looking for the dongle...");
    readonly TextBlock firmwareLabel = Ui.Label("No firmware chosen yet");
    readonly RadioButton fromScan;
    readonly RadioButton fromTower;
    readonly CheckBox showAll;
    readonly ListBox scanList;
    readonly ListBox towerList;
    readonly Panel scanTools;
    readonly Panel towerTools;
    readonly ProgressBar progress;
    readonly TextBlock status = Ui.Label("");
    readonly TextBox logBox;
    readonly Button updateButton;
    readonly Button cancelButton;
    readonly Button fileButton;
    readonly Button scanButton;
    readonly Button bootButton;

    /// <summary>
    /// Keyed by address, so repeated reports of one band replace its entry instead of adding rows.
    /// It is emptied at the start of each scan and after a successful update.
    /// </summary>
    readonly Dictionary<DfuAddress, ScannedBand> scanned = new();
    /// <summary>
    /// Null until ChooseFile loads a package. UpdateSelected refuses to start without it, and
    /// BootSelected only goes on to update when it is set.
    /// </summary>
    BandFirmwarePackage? firmware;
    /// <summary>
    /// A new source is created for each scan or update, and SetBusy(false) nulls it. Stop and
    /// window closing therefore cancel only the job that is running and do nothing between jobs.
    /// </summary>
    CancellationTokenSource? cancel;
    /// <summary>
    /// The last port reported, so the label and the log change only when the dongle's port changes.
    /// </summary>
    string? dongleSeen;
    bool busy;
    // A scan that is waiting for a specific band to restart into its bootloader (MK4 Boot).
    HashSet<string>? waitingFor;
    /// <summary>
    /// Set at most once per scan by the scan callback. BootSelected reads it after Scan returns to
    /// learn whether the restarted band appeared.
    /// </summary>
    DfuAddress? bootedFound;
    // Set by MK4 Boot: once the restarted band updates, the view goes back to the band on the tower.
    bool backToTower;

    public Control Content { get; }

    /// <summary>
    /// Both band lists share this layout; the monospace font keeps the padded columns of the row
    /// text lined up.
    /// </summary>
    static ListBox BandList(bool visible) => new()
    {
        Height = 220,
        Width = 600,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        IsVisible = visible,
        FontFamily = new FontFamily("monospace"),
        FontSize = 13,
    };

    public BandFirmwareTab(Window owner)
    {
        this.owner = owner;
        fileButton = Ui.ButtonAsync("Use a file...", ChooseFile);
        // Calls Scan with no wanted set, so a button scan waits for no particular band and runs
        // its full length.
        scanButton = Ui.ButtonAsync("Scan (30 s)", () => Scan());
        bootButton = Ui.ButtonAsync("MK4 Boot (update mode)", BootSelected);
        updateButton = Ui.ButtonAsync("Update selected band", UpdateSelected);
        // Only cancels the token; an update stopped this way ends in the DfuCancelledException
        // branch of UpdateSelected.
        cancelButton = Ui.Button("Stop", () => cancel?.Cancel());
        cancelButton.IsEnabled = false;
        progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 18, MinWidth = 420 };
        logBox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 180,
            MinWidth = 680,
            FontFamily = new FontFamily("monospace"),
            FontSize = 12,
        };

        fromScan = new RadioButton { Content = "Scan for bands (MK3 conversions, bands off the tower)", GroupName = "bandSource", IsChecked = true };
        fromTower = new RadioButton { Content = "Bands on this PC's tower", GroupName = "bandSource" };
        showAll = new CheckBox { Content = "Show all Bluetooth devices" };

        scanList = BandList(true);
        towerList = BandList(false);

        // Both radio buttons are in one group, so checking either one changes fromScan, and this
        // one handler covers both.
        fromScan.IsCheckedChanged += (_, _) => ShowSource();
        // Re-filters the results already held without scanning again.
        showAll.IsCheckedChanged += (_, _) => FillScanList();

        scanTools = Ui.Row(scanButton, showAll);
        towerTools = Ui.Row(bootButton,
            Ui.Label("MK4 bands: choose the band, then MK4 Boot. It restarts in update mode and the scan finds it."));
        towerTools.IsVisible = false;

        Content = Ui.Column(
            Ui.Label("Updates the firmware in the wristbands, one band at a time, with the firmware update dongle. Each band takes about a minute, and the pool can't use the docking station meanwhile."),
            Ui.Group("1. Dongle",
                Ui.Column(dongleLabel, Ui.Label("Plug the dongle into this PC. It is found automatically."))),
            Ui.Group("2. Firmware for this job",
                Ui.Column(Ui.Row(fileButton, Ui.Label("the firmware package (.zip) sent to this PC, e.g. over TeamViewer")),
                    firmwareLabel)),
            Ui.Group("3. Band",
                Ui.Column(
                    Ui.Row(fromScan, fromTower),
                    Ui.Label("MK3 bands to convert: put them on an MK3 tower and lie the tower flat, so they wait in their bootloaders, then scan. Keep the band close to the dongle."),
                    scanTools,
                    towerTools,
                    scanList,
                    towerList,
                    Ui.Row(updateButton, cancelButton),
                    Ui.Row(progress, status))),
            Ui.Group("Log", logBox));

        timer.Tick += (_, _) => Ui.Safe(Refresh);
        // Runs Refresh at once, so the dongle and tower bands show without waiting two seconds for
        // the first tick.
        owner.Opened += (_, _) => { Refresh(); timer.Start(); };
        // Closing also cancels any scan or update that is running.
        owner.Closed += (_, _) => { timer.Stop(); cancel?.Cancel(); };
    }

    void ShowSource()
    {
        var scan = fromScan.IsChecked == true;
        scanList.IsVisible = scanTools.IsVisible = scan;
        towerList.IsVisible = towerTools.IsVisible = !scan;
    }

    void Refresh()
    {
        // The dongle is only looked for between updates: connecting through it is what the update does.
        if (!BandFirmwareUpdater.Updating)
        {
            var port = BandFirmwareUpdater.FindDonglePort();
            if (port != dongleSeen)
            {
                dongleSeen = port;
                dongleLabel.Text = port == null ? "Dongle not found. Plug it into this PC." : "Dongle found on " + port;
                dongleLabel.Foreground = port == null ? Brushes.DarkRed : Brushes.DarkGreen;
                if (port != null) AddLog("Dongle found on " + port);
            }
        }

        // The selection is remembered by address so that it survives the list being rebuilt.
        var selected = (towerList.SelectedItem as TowerRow)?.Address;
        // ToList takes a snapshot before filtering. Only bands with a peerAddress are listed,
        // ordered by bandID.
        var rows = settingsEditor.BSD.ToList().Where(b => b.peerAddress != null).OrderBy(b => b.bandID)
            .Select(b =>
            {
                // BitConverter writes the first six bytes as hyphen-separated hex pairs, e.g.
                // bytes 1 to 6 give "01-02-03-04-05-06". BootSelected parses this format back into
                // bytes.
                var address = BitConverter.ToString(b.peerAddress!, 0, 6);
                var state = CommonFunctions.GetStateText(b.mode).Trim();
                // The padded fields keep the columns aligned, and the battery is shown with two
                // decimals, e.g. "3.91 V".
                return new TowerRow(address, b.version, $"Band {b.bandID,-3}  {address}  firmware {b.version,-3}  battery {b.battery:0.00} V  {state}");
            })
            .ToList();
        // When every row text matches, the list is left alone, so a two-second tick doesn't
        // disturb the user's selection. Any difference rebuilds the whole list.
        if (rows.Select(r => r.Text).SequenceEqual(towerList.Items.Cast<TowerRow>().Select(r => r.Text)))
            return;
        towerList.Items.Clear();
        foreach (var row in rows)
            towerList.Items.Add(row);
        // Reselects the remembered band if it is still listed; otherwise nothing is selected.
        towerList.SelectedItem = rows.FirstOrDefault(r => r.Address == selected);
    }

    void FillScanList()
    {
        var selected = (scanList.SelectedItem as ScanRow)?.Band.Address;
        // Unless "show all" is ticked, only bands in their bootloader or with the DFU service are
        // kept. Sorting puts bootloader bands first, then DFU-service bands, then the strongest
        // signal, so a bootloader band at -80 dBm lists above a service-only band at -40 dBm.
        var rows = scanned.Values
            .Where(b => showAll.IsChecked == true || b.InBootloader || b.HasDfuService)
            .OrderByDescending(b => b.InBootloader).ThenByDescending(b => b.HasDfuService).ThenByDescending(b => b.Rssi)
            .Select(b =>
            {
                // The three tags are padded to one width so that the addresses line up.
                var tag = b.InBootloader ? "READY (bootloader)   " : b.HasDfuService ? "can update           " : "                     ";
                return new ScanRow(b, $"{tag}{b.Address}  {b.Rssi,4} dBm  {(b.Name.Length > 0 ? b.Name : "(no name)")}");
            })
            .ToList();
        scanList.Items.Clear();
        foreach (var row in rows)
            scanList.Items.Add(row);
        // FillScanList builds new row objects every time, so the selection is restored by matching
        // addresses.
        scanList.SelectedItem = rows.FirstOrDefault(r => r.Band.Address.Equals(selected));
    }

    async Task ChooseFile()
    {
        var files = await owner.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Choose the band firmware package (.zip)",
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Firmware package") { Patterns = new[] { "*.zip" } } },
        });
        // A cancelled picker returns no files, and a file with no local path gives null; both end
        // quietly.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path == null)
            return;
        try
        {
            // The field is assigned only when LoadFile succeeds, so a bad file leaves the earlier
            // package chosen.
            firmware = BandFirmwareUpdater.LoadFile(path);
            ShowFirmware();
        }
        catch (Exception ex)
        {
            AddLog("That file isn't a band firmware package: " + ex.Message);
            await Dialogs.ShowMessage(owner, "That file isn't a band firmware package: " + ex.Message, "MELVIZA Docking Station");
        }
    }

    void ShowFirmware()
    {
        firmwareLabel.Text = "Chosen: " + firmware!.Describe();
        firmwareLabel.Foreground = Brushes.DarkGreen;
        AddLog("Firmware chosen: " + firmware.Describe());
    }

    async Task Scan(HashSet<string>? wanted = null)
    {
        // Checked before any state is reset, so a missing dongle leaves the previous scan results
        // on screen.
        if (BandFirmwareUpdater.FindDonglePort() == null)
        {
            await Dialogs.ShowMessage(owner, "The firmware update dongle isn't plugged in.", "MELVIZA Docking Station");
            return;
        }
        // The list is emptied first so that it shows only bands seen in this scan.
        scanned.Clear();
        FillScanList();
        // A wanted set turns this scan into MK4 Boot's wait for one band.
        waitingFor = wanted;
        bootedFound = null;
        cancel = new CancellationTokenSource();
        SetBusy(true, cancellable: true);
        status.Text = wanted == null ? "Scanning..." : "Waiting for the band to restart in update mode...";

        var token = cancel.Token;
        string? error = null;
        // The blocking scan runs on a worker thread. An exception is kept as text and reported
        // after the await.
        await Task.Run(() =>
        {
            try
            {
                BandFirmwareUpdater.ScanForBands(30,
                    band => Dispatcher.UIThread.Post(() =>
                    {
                        // Update the row's signal, but keep the name we had when the band reports none.
                        scanned.TryGetValue(band.Address, out var previous);
                        // If a band first reports a name at -70 dBm and later reports no name at
                        // -60 dBm, the entry keeps the earlier record with only Rssi changed to
                        // -60.
                        scanned[band.Address] = band.Name.Length == 0 && previous != null
                            ? previous with { Rssi = band.Rssi } : band;
                        FillScanList();
                        // MK4 Boot: this is the band that was just restarted.
                        if (waitingFor != null && bootedFound == null && waitingFor.Contains(band.Address.ToString()))
                        {
                            bootedFound = band.Address;
                            AddLog("Band is in update mode at " + band.Address);
                            cancel?.Cancel(); // no need to wait out the half minute
                        }
                    }),
                    text => Dispatcher.UIThread.Post(() => AddLog(text)),
                    token);
            }
            catch (Exception ex) { error = ex.Message; }
        });

        // Runs after the worker has finished, and nulls cancel through SetBusy.
        SetBusy(false, false);
        waitingFor = null;
        if (bootedFound != null)
        {
            // The row is looked up again because each report rebuilt the list with new row
            // objects.
            var found = scanList.Items.Cast<ScanRow>().FirstOrDefault(r => r.Band.Address.Equals(bootedFound));
            scanList.SelectedItem = found;
            status.Text = "The band is ready to update";
        }
        else
        {
            // With three bands in their bootloaders and two other bands with the service, this
            // reads "3 bands ready in their bootloaders, 2 that can be updated".
            status.Text = error ?? (scanned.Values.Count(b => b.InBootloader) + " bands ready in their bootloaders, " +
                scanned.Values.Count(b => b.HasDfuService && !b.InBootloader) + " that can be updated");
        }
        if (error != null)
            AddLog("Scan failed: " + error);
    }

    // MK4 Boot restarts the chosen band in update mode, then the scan finds it in its bootloader.
    async Task BootSelected()
    {
        if (towerList.SelectedItem is not TowerRow row)
        {
            await Dialogs.ShowMessage(owner, "Choose a band on the tower.", "MELVIZA Docking Station");
            return;
        }
        if (BandFirmwareUpdater.FindDonglePort() == null)
        {
            await Dialogs.ShowMessage(owner, "The firmware update dongle isn't plugged in.", "MELVIZA Docking Station");
            return;
        }
        // Turns the tower row's hyphenated hex text back into bytes for the tower command.
        var mac = row.Address.Split('-').Select(b => Convert.ToByte(b, 16)).ToArray();
        // A false result is reported as a busy tower, and nothing more is done.
        if (!DockCommandsMK4.BootBandMK4(mac))
        {
            await Dialogs.ShowMessage(owner, "The tower is busy with another command. Try again in a few seconds.", "MELVIZA Docking Station");
            return;
        }
        AddLog("MK4 Boot sent to band " + row.Address);
        log.Info("Band firmware: MK4 Boot sent to " + row.Address);
        // The bootloader's address may show up forwards or backwards, so allow both.
        var expected = new HashSet<string>
        {
            DfuAddress.Parse(row.Address).Bootloader().ToString(),
            DfuAddress.Parse(string.Join("-", row.Address.Split('-').Reverse())).Bootloader().ToString(),
        };
        fromScan.IsChecked = true; // the restarted band is found by the scan
        // Scan compares each reported address's ToString() with both strings. Row
        // 01-02-03-04-05-06 is tried as written and as 06-05-04-03-02-01, each after Bootloader().
        // The scan returns as soon as one matches, or after its full length.
        await Scan(expected);
        // Still null when no match was seen, or when the scan failed or was stopped.
        if (bootedFound == null)
        {
            await Dialogs.ShowMessage(owner, "The band didn't appear in update mode. Check it's an MK4 band on this tower, keep it close to the dongle, and try MK4 Boot again.", "MELVIZA Docking Station");
            return;
        }
        // Set only after the band is found. Without a chosen package, the band stays selected in
        // the scan list and the flag waits for a later manual update.
        backToTower = true;
        if (firmware != null)
            await UpdateSelected();
    }

    async Task UpdateSelected()
    {
        if (firmware == null)
        {
            await Dialogs.ShowMessage(owner, "Choose the firmware file for this job first.", "MELVIZA Docking Station");
            return;
        }
        // Exactly one of these is set, by the band source; that choice picks which UpdateBand
        // overload runs.
        DfuAddress? scannedAddress = null;
        string? towerAddress = null;
        var target = firmware.Version != null ? "firmware " + firmware.Version : "the chosen firmware";

        string label, change;
        if (fromScan.IsChecked == true)
        {
            if (scanList.SelectedItem is not ScanRow row)
            {
                await Dialogs.ShowMessage(owner, "Scan, then choose a band in the list.", "MELVIZA Docking Station");
                return;
            }
            scannedAddress = row.Band.Address;
            label = row.Band.Address + (row.Band.Name.Length > 0 ? " (" + row.Band.Name + ")" : "");
            // E.g. a bootloader band with package version 12 shows "in its bootloader → firmware
            // 12".
            change = (row.Band.InBootloader ? "in its bootloader" : "current firmware unknown") + " → " + target;
        }
        else
        {
            if (towerList.SelectedItem is not TowerRow row)
            {
                await Dialogs.ShowMessage(owner, "Choose a band on the tower.", "MELVIZA Docking Station");
                return;
            }
            towerAddress = row.Address;
            label = row.Address;
            change = "firmware " + row.Version + " → " + target;
        }

        if (BandFirmwareUpdater.FindDonglePort() == null)
        {
            await Dialogs.ShowMessage(owner, "The firmware update dongle isn't plugged in.", "MELVIZA Docking Station");
            return;
        }
        if (!await Dialogs.Confirm(owner,
                $"Update band {label}?\n\n{change}\n{firmware.Name}\n\n" +
                "Check this is the right firmware for this band. It takes about a minute; keep the band close to the dongle until it has finished.",
                "MELVIZA Docking Station"))
        {
            backToTower = false; // not doing what MK4 Boot was asking for
            return;
        }

        cancel = new CancellationTokenSource();
        SetBusy(true, cancellable: true);
        progress.Value = 0;
        status.Text = "Updating band " + label + "...";
        log.Info("Band firmware update started for " + label + ": " + change + ", " + firmware.Describe());

        var token = cancel.Token;
        // The worker uses this local, not the field.
        var chosen = firmware;
        string? error = null;
        Action<string> onLog = text => Dispatcher.UIThread.Post(() => AddLog(text));
        Action<long, long> onProgress = (done, total) => Dispatcher.UIThread.Post(() =>
        {
            // E.g. 256000 of 1024000 bytes sets the bar to 25 and shows "250 of 1,000 KB", since
            // KB uses integer division. A zero total keeps the bar at 0.
            progress.Value = total > 0 ? done * 100.0 / total : 0;
            status.Text = $"{done / 1024:N0} of {total / 1024:N0} KB";
        });
        await Task.Run(() =>
        {
            try
            {
                if (scannedAddress != null)
                    BandFirmwareUpdater.UpdateBand(scannedAddress, chosen, onLog, onProgress, token);
                else
                    BandFirmwareUpdater.UpdateBand(towerAddress!, chosen, onLog, onProgress, token);
            }
            catch (DfuCancelledException)
            {
                // The resume hint matches the advice given in the failure dialog below.
                error = "Stopped. Choose the same band again to carry on where it stopped.";
            }
            catch (Exception ex) { error = ex.Message; }
        });

        SetBusy(false, false);
        if (error == null)
        {
            progress.Value = 100;
            status.Text = "Band " + label + " updated. Choose the next band.";
            await Dialogs.ShowMessage(owner, $"Band {label} has been updated. It restarts with the new firmware; on an MK4 tower it then shows its new version.", "MELVIZA Docking Station");
            // Drop the scanned list and let the refresh show the tower's bands again.
            scanned.Clear();
            FillScanList();
            // Refresh would keep the previous selection, so the updated band is deselected here
            // before the next band is chosen.
            towerList.SelectedItem = null;
            // Only the MK4 Boot path switches back to the tower view.
            if (backToTower)
                fromTower.IsChecked = true;
            // Shows the tower bands at once instead of waiting for the next tick.
            Refresh();
        }
        else
        {
            status.Text = "Update failed";
            AddLog("Update failed: " + error);
            log.Info("Band firmware update failed for " + label + ": " + error);
            await Dialogs.ShowMessage(owner, "The band wasn't updated: " + error +
                "\n\nIf it stopped part-way, choose the same band again (it may now show as READY in a scan): the update carries on where it stopped.", "MELVIZA Docking Station");
        }
        // Cleared after either outcome, so a later manual update from the scan list doesn't switch
        // views.
        backToTower = false;
    }

    void SetBusy(bool busy, bool cancellable)
    {
        this.busy = busy;
        // The buttons and the band sources are locked out while an update, an MK4 Boot or a plain scan is running.
        updateButton.IsEnabled = fileButton.IsEnabled = scanButton.IsEnabled = bootButton.IsEnabled =
            fromScan.IsEnabled = fromTower.IsEnabled = scanList.IsEnabled = towerList.IsEnabled = !busy;
        // Stop is enabled only while a job runs that can be cancelled.
        cancelButton.IsEnabled = busy && cancellable;
        // Nulling here means a late Stop or window close finds nothing to cancel.
        if (!busy) cancel = null;
    }

    void AddLog(string text)
    {
        // Each line gets a local time stamp, e.g. "14:05:09  Scan failed: ...".
        logBox.Text += DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine;
        // Keeps the caret after the newest line.
        logBox.CaretIndex = logBox.Text.Length;
    }

    /// <summary>
    /// The ListBox shows ToString, and Refresh compares Text. Version feeds the "firmware X → Y"
    /// line of the confirmation.
    /// </summary>
    sealed record TowerRow(string Address, int Version, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Keeps the whole ScannedBand, so the selection carries address, name and bootloader state
    /// into UpdateSelected.
    /// </summary>
    sealed record ScanRow(ScannedBand Band, string Text)
    {
        public override string ToString() => Text;
    }
}
