/*
 * The rules that the updater's check job rests on, through the copy of WindowsUpdates that the
 * updater compiles: which feed entries are refused, how versions compare, and how the status
 * file is read.
 */
using BribeRo.Updates;
using Xunit;

namespace BribeRo.Tests;

public class UpdaterRulesTests
{
    /// <summary>
    /// A 64-character hex string, as long as a full SHA-256 digest, so that only the path or the
    /// hash of an entry decides whether it is refused.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The first entry climbs out of the feed folder with "..", and the second carries a
    /// three-character hash; ParseChannelFile must throw InvalidDataException for each rather than
    /// return an entry.
    /// </summary>
    [Theory]
    [InlineData("../setup.msi", Hash)]
    [InlineData("club/setup.msi", "abc")]
    public void FeedEntryOutsideTheFeedOrWithoutAFullHashIsRefused(string file, string sha)
    {
        string json = $$"""{"version":"9.4.25","file":"{{file}}","sha256":"{{sha}}"}""";
        Assert.Throws<InvalidDataException>(() => WindowsUpdates.ParseChannelFile(json));
    }

    [Fact]
    public void FeedEntryInsideTheFeedIsTaken()
    {
        var entry = WindowsUpdates.ParseChannelFile($$"""{"version":"9.4.25","file":"club/setup.msi","sha256":"{{Hash}}"}""");
        Assert.Equal("club/setup.msi", entry.File);
    }

    [Fact]
    public void ShortAndLongVersionFormsCompareEqual()
    {
        // A missing fourth part compares as zero, so neither form is newer than the other, while a
        // real fourth part of 1 is newer.
        Assert.False(WindowsUpdates.IsNewer("9.4.24", "9.4.24.0"));
        Assert.False(WindowsUpdates.IsNewer("9.4.24.0", "9.4.24"));
        Assert.True(WindowsUpdates.IsNewer("9.4.24.1", "9.4.24"));
    }

    [Fact]
    public void StatusFileMissingOrHalfWrittenReadsAsNull()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "status.json");
        Assert.Null(UpdaterStatus.Read(path));
        // The JSON is cut off mid-string and must read as null, not throw; the later whole file
        // shows that fields such as "checked" may be absent.
        File.WriteAllText(path, """{"checked":"2026-12-01T10:00:00","channel":"sta""");
        Assert.Null(UpdaterStatus.Read(path));
        File.WriteAllText(path, """{"channel":"stable","available":"9.4.25"}""");
        Assert.Equal("9.4.25", UpdaterStatus.Read(path).Available);
    }
}
