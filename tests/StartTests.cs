/*
 * Runs the launcher twice on one temporary root. The first run presses Enter with a partial update
 * on disk, and the test checks the failure message, a nonzero exit, the crash log and an emptied
 * updates folder. The second run sends no input and expects the same message and a clean exit.
 */
namespace Tests;

public class StartTests
{
    [Fact]
    public void Start_shuts_the_gate_logs_it_removes_a_stale_update_and_exits_on_Enter()
    {
        var root = Device.Temp();
        var updates = Directory.CreateDirectory(Path.Combine(root, "files", "updates")).FullName;
        // The first run must delete this partial file.
        File.WriteAllText(Path.Combine(updates, "app-update.apk"), "partial");

        using var start = Device.Run("Launcher", root: root);
        start.StandardInput.WriteLine();
        start.StandardInput.Close();
        var shown = start.StandardOutput.ReadToEnd();
        start.WaitForExit();

        Assert.Contains("Security check failed", shown);
        Assert.NotEqual(0, start.ExitCode); // killed by "Exit", not ended by the end of input
        Assert.Contains("Signature check failed", File.ReadAllText(Path.Combine(root, "files", "crash.log")));
        Assert.Empty(Directory.GetFiles(updates));

        using var open = Device.Run("Launcher", root: root);
        // Closing input without sending Enter leaves the dialog unanswered.
        open.StandardInput.Close();
        Assert.Contains("Security check failed", open.StandardOutput.ReadToEnd());
        open.WaitForExit();
        Assert.Equal(0, open.ExitCode); // the dialog left open: MainActivity is created without a crash
    }
}
