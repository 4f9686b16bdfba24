/*
 * The rules the MK4 swipe job rests on, through the program's threads and the dock stand-in: a
 * band is offered only while it is docked with a charged battery and power on its bay; with none
 * on offer a swipe activates nothing, says so and writes its row.
 */
using windowsClubProject;
using windowsClubProject.ResxFiles;
using Xunit;

namespace BribeRo.Tests;

[Collection("core")]
public class Mk4DockRulesTests : IClassFixture<Mk4DockRig>
{
    [Theory]
    [InlineData("empty", "9950001")]
    [InlineData("battery", "9970001")]
    [InlineData("baysoff", "9960001")]
    public void WithNoBandOnOfferASwipeActivatesNothingAndSaysSo(string tower, string card)
    {
        using var dock = Mk4DockRig.StartDock();
        if (tower == "battery") dock.Send("dock 1 91 0 3.6");               // below 3.7 V
        if (tower == "baysoff")
        {
            dock.Send("dock 1 92");
            MainForm.HIDBaysOff = true;
        }
        Drive.Until(() => ParseBandStatus.publicBSD.Count == (tower == "empty" ? 0 : 1)
            && (tower != "baysoff" || ParseBandStatus.publicBSD[0].power == 0), 5, "the tower listed");

        Mk4DockJobsTests.Swipe("keyboard", card);

        Drive.Until(() => Mk4DockJobsTests.Row(card) != null, 25, "the session row");
        Assert.Equal(("No Bands Available", ":0:0:0"), Mk4DockJobsTests.Row(card));
        Assert.Contains(GlobalStrings.NoBandText, Mk4DockRig.InfoLabels);
        Assert.DoesNotContain("mode=1", dock.Send("state"));
    }
}
