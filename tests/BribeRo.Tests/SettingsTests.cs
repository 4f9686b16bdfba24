/*
 * The settings file that every job reads: what one Settings saves, a fresh load of the same file
 * reads back, and a file that cannot be read gives the defaults (with no registration, so the
 * Setup window opens) and is written whole again by the next save.
 */
using Newtonsoft.Json;
using Xunit;
using Settings = windowsClubProject.Properties.Settings;

namespace BribeRo.Tests;

public class SettingsTests
{
    static string NewFile() => Path.Combine(Directory.CreateTempSubdirectory("bribero-settings-").FullName, "settings.json");

    [Fact]
    public void SavedSettingsAreReadBackByAFreshLoad()
    {
        string file = NewFile();
        Settings saved = Settings.Load(file);
        saved.poolName = "Lakeside";
        saved.serviceExpiryDate = new DateTime(2031, 5, 6);
        saved.dockTokenDate = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        saved.poolLength2 = 33.3;
        saved.bareBones = true;
        saved.Save();

        Settings read = Settings.Load(file);
        Assert.Equal(("Lakeside", new DateTime(2031, 5, 6), 33.3, true), (read.poolName, read.serviceExpiryDate, read.poolLength2, read.bareBones));
        Assert.Equal((saved.dockTokenDate, DateTimeKind.Utc), (read.dockTokenDate, read.dockTokenDate.Kind));
    }

    [Theory]
    [InlineData("")]
    [InlineData("{ \"poolName\": \"Lakeside\", ")]
    public void AFileThatCannotBeReadGivesTheDefaults(string content)
    {
        string file = NewFile();
        File.WriteAllText(file, content);

        Settings read = Settings.Load(file);
        Assert.Equal(JsonConvert.SerializeObject(new Settings()), JsonConvert.SerializeObject(read));
        Assert.Equal("0", read.access_Token);

        read.poolName = "Lakeside";
        read.Save();
        Assert.Equal("Lakeside", Settings.Load(file).poolName);
    }
}
