/*
 * Copies Launcher.exe and the engine executable from the build output into a new temporary root,
 * runs the launcher under mono with a chosen working directory and arguments, and checks the lines
 * the engine printed and the profile files left behind. NewRoot must run before Launch, and
 * Wrapper gives the file URI that the engine and user.js are expected to get for wrapper.html
 * under that root. Launch removes OP_LAUNCH_FILE and OP_FIRSTRUN from the child environment, so
 * any value the engine reports comes from the launcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Runs the built Launcher.exe under Mono from a fresh app root that holds the engine stand-in,
// and reads what the engine printed.
public class LauncherTests
{
    static string NewRoot()
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        // The "N" format is 32 hex digits with no dashes, so each call gets its own directory.
        string root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "firefox", "core"));
        File.Copy(Path.Combine(here, "Launcher.exe"), Path.Combine(root, "Launcher.exe"));
        File.Copy(Path.Combine(here, "firefox", "core", "firefox.exe"), Path.Combine(root, "firefox", "core", "firefox.exe"));
        return root;
    }

    static string Launch(string root, string cwd, params string[] args)
    {
        // Each argument is wrapped in double quotes, so a name with a space such as "book
        // one.opub" reaches the launcher as one argument.
        string line = "\"" + Path.Combine(root, "Launcher.exe") + "\"" + string.Concat(args.Select(a => " \"" + a + "\""));
        var start = new ProcessStartInfo("mono", line) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = cwd };
        start.EnvironmentVariables.Remove("OP_LAUNCH_FILE");
        start.EnvironmentVariables.Remove("OP_FIRSTRUN");
        using (Process p = Process.Start(start))
        {
            // The engine inherits the launcher's output, so this reads until both have ended.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    static string Wrapper(string root)
    {
        return new Uri(Path.Combine(root, "wrapper.html")).AbsoluteUri;
    }

    [Fact]
    public void LaunchStartsTheEngineWithThePortableProfile()
    {
        string root = NewRoot();
        // The working directory is the temp folder rather than the root, so the expected "cwd:
        // root" shows the launcher moving the engine into its own root.
        string output = Launch(root, Path.GetTempPath());
        string profile = Path.Combine(root, "profile");
        Assert.Contains("engine: " + Path.Combine(root, "firefox", "core", "firefox.exe") + "\n", output);
        Assert.Contains("arg: -no-remote\narg: -profile\narg: " + profile + "\narg: " + Wrapper(root) + "\ncwd: " + root + "\n", output);
        Assert.Contains("OP_LAUNCH_FILE: (unset)\nOP_FIRSTRUN: (unset)\n", output);
        string userJs = File.ReadAllText(Path.Combine(profile, "user.js"));
        Assert.Contains("user_pref(\"browser.startup.homepage\", \"" + Wrapper(root) + "\");", userJs);
        Assert.Contains("user_pref(\"browser.newtab.url\", \"" + Wrapper(root) + "\");", userJs);

        // With a second executable under that name in core, the assertion below expects the
        // launcher to start it rather than the default engine.
        string first = Path.Combine(root, "firefox", "core", "OpenPublisher.exe");
        File.Copy(Path.Combine(root, "firefox", "core", "firefox.exe"), first);
        Assert.Contains("engine: " + first + "\n", Launch(root, root));
    }

    [Fact]
    public void DocumentAndFirstRunAreHandedOn()
    {
        string root = NewRoot();
        string docs = Directory.CreateDirectory(Path.Combine(root, "my docs")).FullName;
        // The relative name is resolved against the working directory. EscapeDataString turns
        // spaces into %20 and slashes into %2F. Only the first name is checked, and "--Wizard" is
        // expected to show up as OP_FIRSTRUN 1.
        string output = Launch(root, docs, "book one.opub", "notes.txt", "--Wizard");
        string full = Path.Combine(docs, "book one.opub");
        Assert.Contains("arg: " + Wrapper(root) + "?open=" + Uri.EscapeDataString(full) + "\n", output);
        Assert.Contains("OP_LAUNCH_FILE: " + full + "\nOP_FIRSTRUN: 1\n", output);
    }

    [Fact]
    public void StaleProfileIsRepaired()
    {
        string root = NewRoot();
        string profile = Directory.CreateDirectory(Path.Combine(root, "profile")).FullName;
        File.WriteAllText(Path.Combine(profile, "parent.lock"), "");
        // Sets up a profile left in a crashed state: a lock file, a cache-invalidation flag, crash
        // counters and saved session data.
        File.WriteAllText(Path.Combine(profile, "compatibility.ini"), "[Compatibility]\nInvalidateCaches=1\nLastVersion=115\n");
        File.WriteAllText(Path.Combine(profile, "prefs.js"),
            "user_pref(\"toolkit.startup.recent_crashes\", 3);\n" +
            "user_pref(\"browser.startup.homepage\", \"https://example.org/\");\n" +
            "user_pref(\"gfx.crash-guard.status.wmfvpxvideo\", 2);\n" +
            "user_pref(\"some.other.pref\", 7);\n");
        Directory.CreateDirectory(Path.Combine(profile, "sessionstore-backups"));
        File.WriteAllText(Path.Combine(profile, "sessionstore.jsonlz4"), "x");

        Launch(root, root);

        Assert.False(File.Exists(Path.Combine(profile, "parent.lock")));
        // Only the InvalidateCaches line is expected to go, and LastVersion must stay.
        Assert.Equal("[Compatibility]\nLastVersion=115\n", File.ReadAllText(Path.Combine(profile, "compatibility.ini")));
        // The crash counter is reset to 0, the homepage and crash-guard lines are dropped, the
        // unrelated pref is kept, and the stylesheet pref is appended after a blank line.
        Assert.Equal(
            "user_pref(\"toolkit.startup.recent_crashes\", 0);\n" +
            "user_pref(\"some.other.pref\", 7);\n" +
            "\nuser_pref(\"toolkit.legacyUserProfileCustomizations.stylesheets\", true);\n",
            File.ReadAllText(Path.Combine(profile, "prefs.js")));
        Assert.False(Directory.Exists(Path.Combine(profile, "sessionstore-backups")));
        Assert.False(File.Exists(Path.Combine(profile, "sessionstore.jsonlz4")));
    }
}
