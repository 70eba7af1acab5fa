/*
 * Runs the program against the free plan's limits and checks that a refused job leaves no trace. A
 * convert of two files is refused with no output file, no history entry and no use counted. Five
 * runs in a week each add one history entry, and the sixth is refused. A key the verifier rejects
 * leaves the plan Free with the whole weekly allowance.
 */
namespace GarroRex.Tests;

/// <summary>The free plan's gate, through the built program: License.Shared and History.Shared are read once a process.</summary>
public class LicenseTests
{
    /// <summary>
    /// Counts history entries as the length of the top-level JSON array in library.json. A missing
    /// file counts as zero, which is the state before any job has been recorded.
    /// </summary>
    static int HistoryCount(string config)
    {
        var path = Path.Combine(config, "library.json");
        return File.Exists(path) ? System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetArrayLength() : 0;
    }

    [Fact]
    public void TwoFilesAtOnceAreRefusedWithNothingWritten()
    {
        var dir = Helpers.Folder();
        var config = Helpers.Folder();
        var a = Helpers.Picture(dir, "a.jpg");
        var b = Helpers.Picture(dir, "b.jpg");
        var (code, output) = Helpers.Program(config, null, "convert", "png", a, b);
        Assert.Equal(1, code);
        Assert.Contains("Many files at once is a Pro feature", output);
        // Only the two source pictures are in dir, so the refused job wrote no output.
        Assert.Equal(2, Directory.GetFiles(dir).Length);
        Assert.Equal(0, HistoryCount(config));
        // If license.json exists at all, it must not show one use spent by the refused job.
        Assert.DoesNotContain("\"Used\":1", File.Exists(Path.Combine(config, "license.json")) ? File.ReadAllText(Path.Combine(config, "license.json")) : "");
    }

    [Fact]
    public void TheSixthJobOfTheWeekIsRefused()
    {
        var dir = Helpers.Folder();
        var config = Helpers.Folder();
        var photo = Helpers.Picture(dir);
        for (var i = 1; i <= 5; i++)
        {
            Assert.Equal(0, Helpers.Program(config, null, "run", "Flip", photo).Code);
            // Each allowed run adds exactly one entry, so after run i there are i entries.
            Assert.Equal(i, HistoryCount(config));
        }
        var (code, output) = Helpers.Program(config, null, "run", "Flip", photo);
        Assert.Equal(1, code);
        Assert.Contains("You've used this week's 5 free actions", output);
        Assert.Equal(5, HistoryCount(config));
        // The folder holds the source photo and the five flipped outputs, and nothing from the
        // refused sixth run.
        Assert.Equal(6, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public async Task ABadKeyIsRefused()
    {
        var license = new License(Path.Combine(Helpers.Folder(), "license.json"), () => DateTime.Now,
            new GarroRexKeyVerifier(), new WebsitePurchase());
        var check = await license.ActivateAsync("GARROREX-eyJwcm9kdWN0IjoicHJvIn0.c2lnbmF0dXJl");
        Assert.False(check.Valid);
        Assert.Equal(Plan.Free, license.Plan);
        // A refused key spends no use, so the whole weekly allowance is still left.
        Assert.Equal(License.FreeActionsPerWeek, license.Remaining);
    }
}
