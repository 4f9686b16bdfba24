/*
 * Builds three tool windows and a shared grid helper. HistoryWindow and DatabaseWindow each
 * rebuild a DataTable on a DispatcherTimer tick and pass it to TableGrid.Fill, which turns the
 * rows into string arrays bound by column index. Their timers start when the window opens and stop
 * when it closes. SchedulerWindow keeps one observable SessionRow collection per weekday and loads
 * them from week_schedule.json before building its tabs. The tabs edit those collections in place,
 * and Save writes them back and stores the enable setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using windowsClubProject;

namespace BribeRo.App.Views;

/// <summary>Shared DataGrid setup: read-only, column headers, grid lines, user sorting.</summary>
public static class TableGrid
{
    /// <summary>
    /// Returns a grid with no generated columns, so a new grid shows nothing until Fill adds its
    /// columns.
    /// </summary>
    public static DataGrid Create(double fontSize = 13)
    {
        return new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            FontSize = fontSize,
            CanUserSortColumns = true
        };
    }

    /// <summary>Refill the grid from a DataTable, creating one column per DataColumn.</summary>
    public static void Fill(DataGrid grid, DataTable? table)
    {
        // A null table leaves the grid's columns and rows as they were.
        if (table == null) return;
        // Columns are rebuilt only when the column count changes; with the same count the existing
        // headers and bindings are kept, so repeated refreshes of one table shape don't recreate
        // columns.
        if (grid.Columns.Count != table.Columns.Count)
        {
            grid.Columns.Clear();
            // Each column binds to the indexer of its row array, so column i shows element i of
            // the string[] built below.
            for (int i = 0; i < table.Columns.Count; i++)
                grid.Columns.Add(new DataGridTextColumn { Header = table.Columns[i].ColumnName, Binding = new Avalonia.Data.Binding($"[{i}]") });
        }
        var rows = new List<string[]>();
        foreach (DataRow row in table.Rows)
        {
            var values = new string[table.Columns.Count];
            // Null cells become empty strings so every array slot holds text.
            for (int i = 0; i < values.Length; i++) values[i] = row[i]?.ToString() ?? "";
            rows.Add(values);
        }
        // A new list is assigned on every call, so the grid reloads all rows rather than updating
        // them in place.
        grid.ItemsSource = rows;
    }
}

/// <summary>
/// Shows activated wristbands from the database and, outside the "MK3" branch, from
/// active_wristbands.json, rebuilt every ten seconds while open.
/// </summary>
public sealed class HistoryWindow : Window
{
    private static readonly ILog log = LogManager.GetLogger(typeof(HistoryWindow));
    private readonly DataGrid grid = TableGrid.Create(17);
    private readonly TextBlock lastUpdated = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(10) };
    private static string ActiveWristbandsFile => Path.Combine(AppPaths.Root, "active_wristbands.json");

    public HistoryWindow()
    {
        Title = "Wristband History";
        Icon = Images.Icon();
        Width = 760;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // mk4 is true when dockLegacyMode is "MK4" or empty; it shows the Refresh button and date
        // label and picks the heading, while UpdateGrid branches separately on the exact value
        // "MK3".
        bool mk4 = windowsClubProject.Properties.Settings.Default.dockLegacyMode is "MK4" or "";
            var refresh = Ui.Button("Refresh", () =>
        {
            // Refresh clears ApiActiveWristband.activeWristbandAPIDataReady and updates the date
            // label; the grid itself is rebuilt only on the next timer tick.
            ApiActiveWristband.activeWristbandAPIDataReady = false;
            RefreshDateLabel();
        }, double.NaN);
        refresh.IsVisible = mk4;
        lastUpdated.IsVisible = mk4;
        var close = Ui.Button("Close", () =>
        {
            // Puts the swipe-card prompt back on the main form's info label before the window
            // closes.
            MainForm.RequestUpdateInfoLabel(windowsClubProject.ResxFiles.GlobalStrings.PleaseSwipeCardText, 5000);
            Close();
        }, 100);

        var heading = new TextBlock
        {
            Text = mk4 ? windowsClubProject.ResxFiles.GlobalStrings.MK4wristbandHistoryText : windowsClubProject.ResxFiles.GlobalStrings.wristbandHistoryText,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 16
        };
        DockPanel.SetDock(heading, Avalonia.Controls.Dock.Top);
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(close, Avalonia.Controls.Dock.Right);
        bottom.Children.Add(close);
        bottom.Children.Add(Ui.Row(refresh, lastUpdated));
        DockPanel.SetDock(bottom, Avalonia.Controls.Dock.Bottom);

        var panel = new DockPanel { Margin = new Thickness(14) };
        panel.Children.Add(heading);
        panel.Children.Add(bottom);
        // Added last so that, in the DockPanel, it fills the space left between the heading and
        // the bottom bar.
        panel.Children.Add(grid);
        Content = panel;

        timer.Tick += (_, _) => UpdateGrid();
        // The first load runs on open rather than in the constructor, and the timer stops on close
        // so a closed window stops querying.
        Opened += (_, _) => { UpdateGrid(); timer.Start(); };
        Closed += (_, _) => timer.Stop();
    }

    private void RefreshDateLabel()
    {
        // When the file is missing the label is hidden, and nothing here makes it visible again on
        // a later refresh.
        if (File.Exists(ActiveWristbandsFile))
            lastUpdated.Text = "This data was last updated at " + File.GetLastWriteTime(ActiveWristbandsFile);
        else
            lastUpdated.IsVisible = false;
    }

    private void UpdateGrid()
    {
        // Columns default to empty strings so rows with missing values still fill every cell.
        var table = new DataTable("Bands");
        table.Columns.Add("Wristband", typeof(string)).DefaultValue = "";
        table.Columns.Add("User ID", typeof(string)).DefaultValue = "";
        table.Columns.Add("Date and Time Activated", typeof(string)).DefaultValue = "";

        try
        {
            // Only the exact value "MK3" takes this branch; any other value, including "MK4" and
            // empty, takes the branch below.
            if (windowsClubProject.Properties.Settings.Default.dockLegacyMode == "MK3")
            {
                // MK3: active band rows.
                foreach (DataRow row in DatabaseQueries.UpdateActiveBandTable().Rows)
                {
                    var newRow = table.NewRow();
                    // Drops the first eight characters of band_id; a shorter id throws, which ends
                    // the loop and is caught below.
                    newRow["Wristband"] = row["band_id"].ToString()!.Substring(8);
                    newRow["User ID"] = row["user_id"].ToString();
                    newRow["Date and Time Activated"] = row["date_created"].ToString();
                    table.Rows.Add(newRow);
                }
            }
            else
            {
                // MK4: recently activated bands, rendered with local times.
                foreach (DataRow row in DatabaseQueries.UpdateMK4RecentActiveBandTable().Rows)
                {
                    var newRow = table.NewRow();
                    // Keeps the text after the first colon of band_id and tags it as recent; an id
                    // with no colon throws and ends the loop.
                    newRow["Wristband"] = row["band_id"].ToString()!.Split(':')[1] + " (Recent)";
                    newRow["User ID"] = row["user_id"].ToString();
                    // The stored time is parsed and shown in local time as yyyy/MM/dd HH:mm:ss.
                    newRow["Date and Time Activated"] = DateTime.Parse(row["date_created"].ToString()!)
                        .ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
                    table.Rows.Add(newRow);
                }

                if (File.Exists(ActiveWristbandsFile))
                {
                    var array = JArray.Parse(File.ReadAllText(ActiveWristbandsFile));
                    // File entries are listed only when there are fewer than 60; otherwise the
                    // whole file is skipped and the skip is logged.
                    if (array.Count < 60)
                    {
                        foreach (JObject json in array)
                        {
                            var row = table.NewRow();
                            var cardId = json.GetValue("userCardId")!.ToString();
                            // For card ids containing "222S", only the text after the first "S" is
                            // shown, e.g. "222S4071" becomes "4071"; other ids are shown whole.
                            row["User ID"] = cardId.Contains("222S") ? cardId[(cardId.IndexOf("S") + 1)..] : cardId;
                            row["Wristband"] = json.GetValue("bandDockNumber")!.ToString();
                            row["Date and Time Activated"] = DateTime.Parse(json.GetValue("swipeDateUtc")!.ToString())
                                .ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
                            table.Rows.Add(row);
                        }
                    }
                    else log.Info("Test mode - Skipping active bands in list as too many");
                }
                // The label is refreshed on every tick in this branch, so it follows the file's
                // last write time.
                RefreshDateLabel();
            }
        }
        catch (Exception e) { log.Info("Exception with history view update: " + e); }

        // Fill sits after the catch, so a failure part-way still shows the rows added before it.
        TableGrid.Fill(grid, table);
    }
}

/// <summary>
/// Shows the table from DatabaseQueries.GetSessionDataTable, reloaded every five seconds while the
/// window is open.
/// </summary>
public sealed class DatabaseWindow : Window
{
    private readonly DataGrid grid = TableGrid.Create(12);
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public DatabaseWindow()
    {
        Title = "Database Viewer";
        Icon = Images.Icon();
        Width = 1100;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = grid;
        timer.Tick += (_, _) => Refresh();
        Opened += (_, _) => { Refresh(); timer.Start(); };
        Closed += (_, _) => timer.Stop();
    }

    private void Refresh()
    {
        // Any exception is swallowed, so a failed query leaves the previous rows on screen until
        // the next tick.
        try { TableGrid.Fill(grid, DatabaseQueries.GetSessionDataTable()); }
        catch { }
    }
}

/// <summary>
/// One editable scheduler row whose setters raise PropertyChanged so the bound grid cell updates;
/// new rows start as 00:00 to 23:59 with size 25.
/// </summary>
public sealed class SessionRow : INotifyPropertyChanged
{
    private string start = "00:00", end = "23:59", size = "25";
    public string? Start { get => start; set => Set(ref start, value); }
    public string? End { get => end; set => Set(ref end, value); }
    public string? Size { get => size; set => Set(ref size, value); }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills name with the calling property, e.g. "Start", which becomes the
    /// PropertyChanged name.
    /// </summary>
    private void Set(ref string field, string value, [CallerMemberName] string? name = null)
    {
        field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public sealed class SchedulerWindow : Window
{
    private static readonly ILog log = LogManager.GetLogger(typeof(SchedulerWindow));
    /// <summary>
    /// Fixed weekday order; the names are keys both in days and in the JSON file, and their first
    /// three letters become tab headers.
    /// </summary>
    private static readonly string[] Days = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
    /// <summary>
    /// One collection per weekday, shared by reference between Load, that day's grid and Save, so
    /// grid edits land directly here.
    /// </summary>
    private readonly Dictionary<string, System.Collections.ObjectModel.ObservableCollection<SessionRow>> days = new();
    private readonly CheckBox enableSchedule;
    private static string FileLocation => Path.Combine(AppPaths.Root, "week_schedule.json");

    public SchedulerWindow()
    {
        enableSchedule = Ui.Check("Enable Scheduler", windowsClubProject.Properties.Settings.Default.enableScheduler);
        Title = "Scheduler";
        Icon = Images.Icon();
        Width = 620;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        foreach (string day in Days)
            days[day] = new System.Collections.ObjectModel.ObservableCollection<SessionRow>();
        // Load must run after the collections exist and before the tabs bind to them.
        Load();

        var tabs = new TabControl();
        foreach (string day in Days)
        {
            // rows and grid are declared inside the loop, so each tab's buttons capture their own
            // day's collection and grid.
            var rows = days[day];
            var grid = new DataGrid
            {
                ItemsSource = rows,
                AutoGenerateColumns = false,
                Height = 300,
                HeadersVisibility = DataGridHeadersVisibility.Column
            };
            grid.Columns.Add(new DataGridTextColumn { Header = "Session Start", Binding = new Avalonia.Data.Binding("Start"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Session End", Binding = new Avalonia.Data.Binding("End"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Pool Size", Binding = new Avalonia.Data.Binding("Size"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

            var add = Ui.Button("Add session", () => rows.Add(new SessionRow()));
            var remove = Ui.Button("Remove selected", () =>
            {
                // Does nothing when no row is selected.
                if (grid.SelectedItem is SessionRow row) rows.Remove(row);
            });
            tabs.Items.Add(new TabItem
            {
                Header = day[..3],
                Content = Ui.Column(grid, Ui.Row(add, remove))
            });
        }

        var poolLengths = new TextBlock
        {
            Text = "Pool lengths: " + windowsClubProject.Properties.Settings.Default.poolLength1 + "m "
                + windowsClubProject.Properties.Settings.Default.poolLength2 + "m "
                + windowsClubProject.Properties.Settings.Default.poolLength3 + "m"
        };

        // Empties every day at once but writes nothing until Save.
        var clear = Ui.Button("Clear", () => { foreach (string d in Days) days[d].Clear(); });
        // Closes without writing, so edits made in the tabs are discarded.
        var cancel = Ui.Button("Cancel", Close, 90);
        var save = Ui.Button("Save", Save, 90);
        var panel = new DockPanel { Margin = new Thickness(12) };
        panel.Children.Add(Docked(Ui.Row(enableSchedule, poolLengths), Avalonia.Controls.Dock.Top));
        panel.Children.Add(Docked(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { clear, cancel, save }
        }, Avalonia.Controls.Dock.Bottom));
        panel.Children.Add(tabs);
        Content = panel;
    }

    private static Control Docked(Control c, Avalonia.Controls.Dock dock)
    {
        DockPanel.SetDock(c, dock);
        return c;
    }

    /// <summary>
    /// With no file each day gets one default session; with a file, days missing from it stay
    /// empty. A read or parse error is logged and keeps whatever rows were added before it.
    /// </summary>
    private void Load()
    {
        try
        {
            if (File.Exists(FileLocation))
            {
                var json = JObject.Parse(File.ReadAllText(FileLocation));
                foreach (string day in Days)
                {
                    if (json[day] == null) continue;
                    // Fields are read by their column header names; a missing field gives null,
                    // which Save later writes as the default.
                    foreach (var session in json[day]!)
                        days[day].Add(new SessionRow
                        {
                            Start = session["Session Start"]?.ToString(),
                            End = session["Session End"]?.ToString(),
                            Size = session["Pool Size"]?.ToString()
                        });
                }
            }
            else
                foreach (string day in Days) days[day].Add(new SessionRow());
        }
        catch (Exception e) { log.Info("Error reading week_schedule.json " + e); }
    }

    private void Save()
    {
        // The enable flag is saved to settings before the file is written, so it persists even if
        // the write fails.
        windowsClubProject.Properties.Settings.Default.enableScheduler = enableSchedule.IsChecked == true;
        windowsClubProject.Properties.Settings.Default.Save();

        var json = new JObject();
        foreach (string day in Days)
        {
            var array = new JArray();
            // Null fields are written as the same defaults a new SessionRow starts with.
            foreach (SessionRow row in days[day])
                array.Add(new JObject
                {
                    ["Session Start"] = row.Start ?? "00:00",
                    ["Session End"] = row.End ?? "23:59",
                    ["Pool Size"] = row.Size ?? "25"
                });
            json[day] = array;
        }
        try
        {
            File.WriteAllText(FileLocation, json.ToString(Formatting.Indented));
            // The override flag is cleared only after a successful write.
            Scheduler.overrideSchedule = false;
        }
        catch (Exception e) { log.Info("Error saving file WeekSchedule.json: " + e); }
        // Closes whether or not the write succeeded.
        Close();
    }
}
