/*
 * Rules of the platform layer that jobs rest on: which listed USB HID device MainForm's scan takes
 * as the master and the slave dock board (through LinuxHidPlatform and the fake sysfs that
 * stubs/Devices/setup.sh lays out), the patch check that the patchcheck command runs, and a config
 * token that SecretStore passes through as plain text.
 */
using System.Reflection;
using windowsClubProject;
using windowsClubProject.Platform;
using windowsClubProject.Properties;
using Xunit;

namespace BribeRo.Tests;

[Collection("core")]
public class PlatformRulesTests
{
    static readonly MethodInfo Scan = typeof(MainForm).GetMethod("FindUSBDevice", BindingFlags.NonPublic | BindingFlags.Static)!;

    // Each "N=VVVV:PPPP" is listed as /sys/class/hidraw/hidrawN with that USB vendor and product
    // id. No /dev/hidrawN exists, so the chosen board fails to open and HIDLastError names it.
    [Theory]
    [InlineData("90=04D8:222A 92=1915:222A 91=1915:222A 93=046D:C52B", "/dev/hidraw91", false)]
    [InlineData("93=04D8:F74F 94=1915:222B", "/dev/hidraw94", false)]
    [InlineData("93=04D8:F74F 95=1915:F74F", "/dev/hidraw93", true)]
    public void ScanTakesTheFirstMatchingBoardAndTheMk4SlaveBeforeTheLegacyOne(string listed, string taken, bool legacy)
    {
        var made = new List<string>();
        MainForm.HIDLastError = "";
        try
        {
            foreach (string entry in listed.Split(' '))
            {
                string dir = "/sys/class/hidraw/hidraw" + entry[..2];
                Directory.CreateDirectory(dir + "/device");
                made.Add(dir);
                File.WriteAllText(dir + "/device/uevent",
                    $"DRIVER=hid-generic\nHID_ID=0003:0000{entry[3..7]}:0000{entry[8..]}\nHID_NAME=test board\n");
            }
            // A HID monitor thread of another test may have scanned a half-written list; a board
            // that failed to open is tried again on the fifth scan.
            for (int i = 0; i < 7 && !MainForm.HIDLastError.StartsWith(taken + ":"); i++)
                Scan.Invoke(null, [false]);
            Assert.StartsWith(taken + ":", MainForm.HIDLastError);
            Assert.Equal(legacy, MainForm.legacySlave);
        }
        finally
        {
            made.ForEach(d => Directory.Delete(d, true));
            Scan.Invoke(null, [false]);
            MainForm.HIDLastError = "";
        }
    }

    // The patchcheck command runs the Linux patch check now; the settings window's line shows the run.
    [Fact]
    public void PatchCheckCommandStoresItsRunForTheSettingsLine()
    {
        Settings s = Settings.Default;
        s.managedPc = true; s.patchCheckLast = DateTime.MinValue;
        try
        {
            Commands.ProcessCommand("patchcheck", "test");
            Assert.True(SpinWait.SpinUntil(() => s.patchCheckLast != DateTime.MinValue, 150000), "the patch check did not run");
            Assert.StartsWith("Patch check is on: last run " + s.patchCheckLast.ToString("dd/MM/yyyy HH:mm") + ", ", PatchCheck.StatusText());
        }
        finally { s.managedPc = false; s.patchCheckLast = DateTime.MinValue; }
    }

    // A token sent as plain text is stored as it is; protected text that this PC can't read
    // leaves the stored token alone.
    [Theory]
    [InlineData("plain-token-123", "plain-token-123")]
    [InlineData("AQAAANCMnd8BFdERjHoAwE/Cl+sBAAAAAAAA", "stored")]
    public void ConfigTokenPassesThroughUnlessItCannotBeUnprotected(string sent, string kept)
    {
        string before = Settings.Default.access_Token;
        Settings.Default.access_Token = "stored";
        try
        {
            ApiConfig.ParseJson("{\"poolLengths\":[25,0,0],\"accessToken\":\"" + sent + "\"}");
            Assert.Equal(kept, Settings.Default.access_Token);
        }
        finally { Settings.Default.access_Token = before; }
    }
}
