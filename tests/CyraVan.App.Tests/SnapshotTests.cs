/*
 * Runs the built app as a child process under xvfb-run in snapshot mode, then checks the PNG files
 * it wrote to a fresh temporary folder. Run sets the snapshot folder, the picture filter and
 * XDG_CONFIG_HOME to the tests' config folder, adds any extra variables and waits up to two
 * minutes for exit. Size reads the pixel dimensions from each picture's header.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Xunit;

namespace CyraVan.App.Tests;

/// The snapshot mode, run as the README says: the program under xvfb-run writes its pictures and exits.
public class SnapshotTests
{
    static void Run(string only, string dir, params (string, string)[] env)
    {
        // -a makes xvfb-run pick a free display number, so parallel or leftover servers don't
        // clash.
        var start = new ProcessStartInfo("xvfb-run", $"-a dotnet \"{Path.Combine(AppContext.BaseDirectory, "CyraVan.App.dll")}\"")
        { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["VELVAVO_SNAPSHOT"] = dir;
        start.Environment["VELVAVO_SNAPSHOT_ONLY"] = only;
        start.Environment["XDG_CONFIG_HOME"] = TestApp.ConfigHome;
        foreach (var (k, v) in env) start.Environment[k] = v;
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(120_000), "the snapshot run did not exit");
    }

    /// Width and height from the PNG header.
    static (int, int) Size(string png)
    {
        // A PNG starts with an 8-byte signature, a 4-byte chunk length and the "IHDR" type, so
        // width sits at byte 16 and height at byte 20, both big-endian.
        var head = File.ReadAllBytes(png).AsSpan(16, 8);
        return (BinaryPrimitives.ReadInt32BigEndian(head), BinaryPrimitives.ReadInt32BigEndian(head[4..]));
    }

    [Fact]
    public void Login_only_writes_the_login_at_the_asked_scale_and_exits()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Run("login", dir, ("VELVAVO_SNAPSHOT_SCALE", "2"));
        // Exactly one file shows that the ONLY variable limits the run to the login picture.
        Assert.Equal(new[] { "login.png" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        var (width, height) = Size(Path.Combine(dir, "login.png"));
        // Scale 2 doubles the pixels: a 480-wide login gives 960.
        Assert.Equal(2 * 480, width);
        Assert.True(height > 2 * 400);
    }

    [Fact]
    public void Ladder_only_writes_the_ladder_before_and_after_its_exercise_and_the_settings_tab()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Run("ladder", dir);
        var before = Size(Path.Combine(dir, "ladder.png"));
        Assert.True(before.Item1 > 300 && before.Item2 > 300);
        // The picture taken after the exercise must keep the ladder's size.
        Assert.Equal(before, Size(Path.Combine(dir, "ladder-acoes.png")));
        Assert.True(new FileInfo(Path.Combine(dir, "settings-ladder.png")).Length > 10_000);
    }
}
