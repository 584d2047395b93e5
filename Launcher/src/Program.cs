/*
 * Prepares a portable profile for a bundled Gecko runtime and then starts that runtime on a local
 * wrapper page. Main finds the runtime executable and stops with an error box if it is absent. It
 * turns the command-line arguments into a document path and a first-run flag, and both are passed
 * on through the page URI's query and through environment variables. Before launching, it rewrites
 * several files in the profile directory. Each rewrite is wrapped so that a failure is swallowed
 * and the launch still goes ahead.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text.RegularExpressions;

internal static class Program
{
    /// <summary>
    /// The single-threaded apartment is required by the Windows Forms message boxes that Main shows
    /// on failure.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // 1. Resolve the application root directory (the launcher's own directory)
        string appRoot = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // 2. Locate the runtime binary at firefox/core/OpenPublisher.exe
        string geckoPath = Path.Combine(appRoot, "firefox", "core", "OpenPublisher.exe");
        // The first name is preferred, so a runtime folder holding both executables always
        // launches the first one.
        if (!File.Exists(geckoPath))
        {
            // Fallback to standard firefox.exe if OpenPublisher.exe is not yet present
            geckoPath = Path.Combine(appRoot, "firefox", "core", "firefox.exe");
        }

        // When neither executable exists, Main returns before the profile directory is created or
        // any file in it is touched.
        if (!File.Exists(geckoPath))
        {
            MessageBox.Show("Gecko engine runtime was not found at:\n" + geckoPath, "OpenPublisher Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // 3. Construct the portable profile directory
        string profilePath = Path.Combine(appRoot, "profile");
        if (!Directory.Exists(profilePath))
        {
            // CreateDirectory also creates any missing parent folders, so every later Path.Combine
            // under profilePath points into an existing folder.
            Directory.CreateDirectory(profilePath);
        }

        // 4. Build the wrapper.html URI used as the runtime homepage, including the file to open and first-run parameters
        string wrapperHtmlPath = Path.Combine(appRoot, "wrapper.html");
        string wrapperUri = new Uri(wrapperHtmlPath).AbsoluteUri;
        string openFilePath = "";
        bool firstRun = false;

        if (args != null && args.Length > 0)
        {
            foreach (string rawArg in args)
            {
                // Surrounding quotes are stripped because shells can pass them through, and a null
                // entry becomes empty so it matches no branch.
                string arg = rawArg == null ? "" : rawArg.Trim('"');
                string argLower = arg.ToLowerInvariant();
                
                // Any one of these spellings sets the flag, and the comparison ignores case
                // because argLower is used.
                if (argLower == "--firstrun" || argLower == "--firtstrun" || argLower == "--wizard" || argLower == "--reset-firstrun")
                {
                    firstRun = true;
                }
                else if (arg.EndsWith(".opub", StringComparison.OrdinalIgnoreCase) || arg.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // Only arguments ending in .opub or .json count as documents, and every other
                    // argument is ignored. If several arguments match, the last one wins. Example:
                    // the arguments "C:\Docs\a.opub" and --wizard give openFilePath C:\Docs\a.opub
                    // and firstRun true.
                    try { openFilePath = Path.GetFullPath(arg); }
                    catch { openFilePath = arg; }
                }
            }
        }

        if (!string.IsNullOrEmpty(openFilePath))
        {
            // EscapeDataString also encodes the path separators, so C:\Docs\a.opub is appended as
            // ?open=C%3A%5CDocs%5Ca.opub and the page can decode it from a single query value.
            wrapperUri = wrapperUri + "?open=" + Uri.EscapeDataString(openFilePath);
        }

        // 5. Write user.js for homepage, legacy user stylesheets, update suppression, and file access overrides
        try
        {
            string userJsPath = Path.Combine(profilePath, "user.js");
            // The homepage and new-tab entries embed wrapperUri, so this file has to be built
            // after the query is appended.
            string userJsContent = 
"user_pref(\"browser.startup.page\", 1);\n" +
"user_pref(\"browser.startup.homepage\", \"" + wrapperUri + "\");\n" +
"user_pref(\"browser.newtab.url\", \"" + wrapperUri + "\");\n" +
"user_pref(\"browser.newtabpage.enabled\", false);\n" +
"user_pref(\"toolkit.legacyUserProfileCustomizations.stylesheets\", true);\n" +
"user_pref(\"browser.tabs.inTitlebar\", 1);\n" +
"user_pref(\"browser.tabs.warnOnClose\", false);\n" +
"user_pref(\"browser.warnOnQuit\", false);\n" +
"user_pref(\"browser.shell.checkDefaultBrowser\", false);\n" +
"user_pref(\"browser.sessionstore.resume_from_crash\", false);\n" +
"user_pref(\"browser.sessionstore.restore_on_demand\", false);\n" +
"user_pref(\"browser.sessionstore.resume_session_once\", false);\n" +
"user_pref(\"browser.sessionstore.max_resumed_crashes\", -1);\n" +
"user_pref(\"toolkit.startup.max_resumed_crashes\", -1);\n" +
"user_pref(\"toolkit.startup.recent_crashes\", 0);\n" +
"user_pref(\"browser.startup.homepage_override.mstone\", \"ignore\");\n" +
"user_pref(\"browser.startup.homepage_override.buildID\", \"20250224130054\");\n" +
"user_pref(\"app.update.auto\", false);\n" +
"user_pref(\"app.update.enabled\", false);\n" +
"user_pref(\"app.update.doorhanger\", false);\n" +
"user_pref(\"app.update.badge\", false);\n" +
"user_pref(\"app.update.service.enabled\", false);\n" +
"user_pref(\"app.update.silent\", true);\n" +
"user_pref(\"app.update.suppressPrompts\", true);\n" +
"user_pref(\"browser.uitour.enabled\", false);\n" +
"user_pref(\"network.cookie.cookieBehavior\", 0);\n" +
"user_pref(\"privacy.partition.network_state\", false);\n" +
"user_pref(\"privacy.partition.serviceWorkers\", false);\n" +
"user_pref(\"dom.indexedDB.enabled\", true);\n" +
"user_pref(\"general.useragent.override.openpublisher.app\", \"Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:115.0) Gecko/20100101 Firefox/115.0 OpenPublisher/1.0\");\n" +
"user_pref(\"general.useragent.extra.openpublisher\", \"OpenPublisher/1.0\");\n" +
"user_pref(\"security.sandbox.content.level\", 0);\n" +
"user_pref(\"security.sandbox.windows.file.content.level\", 0);\n" +
"user_pref(\"security.fileuri.strict_origin_policy\", false);\n" +
"user_pref(\"privacy.file_unique_origin\", false);\n" +
"user_pref(\"dom.storage.enabled\", true);\n" +
"user_pref(\"fission.autostart\", false);\n" +
"user_pref(\"browser.tabs.remote.separateFileUriProcess\", false);\n" +
"user_pref(\"browser.tabs.remote.useFileProcess\", false);\n" +
"user_pref(\"browser.link.open_newwindow\", 2);\n" +
"user_pref(\"browser.link.open_newwindow.restriction\", 2);\n" +
"user_pref(\"dom.disable_open_during_load\", false);\n" +
"user_pref(\"dom.popup_maximum\", -1);\n" +
"user_pref(\"dom.allow_scripts_to_close_windows\", true);\n" +
"user_pref(\"mousewheel.with_control.action\", 0);\n" +
"user_pref(\"network.file.path_blacklist\", \"\");\n" +
"user_pref(\"print.print_headerleft\", \"\");\n" +
"user_pref(\"print.print_headercenter\", \"\");\n" +
"user_pref(\"print.print_headerright\", \"\");\n" +
"user_pref(\"print.print_footerleft\", \"\");\n" +
"user_pref(\"print.print_footercenter\", \"\");\n" +
"user_pref(\"print.print_footerright\", \"\");\n" +
"user_pref(\"print.print_bgcolor\", true);\n" +
"user_pref(\"print.print_bgimages\", true);\n" +
"user_pref(\"print.print_margin_top\", \"0\");\n" +
"user_pref(\"print.print_margin_bottom\", \"0\");\n" +
"user_pref(\"print.print_margin_left\", \"0\");\n" +
"user_pref(\"print.print_margin_right\", \"0\");\n" +
"user_pref(\"browser.taskbar.lists.enabled\", false);\n" +
"user_pref(\"browser.taskbar.lists.frequent.enabled\", false);\n" +
"user_pref(\"browser.taskbar.lists.recent.enabled\", false);\n" +
"user_pref(\"browser.taskbar.lists.tasks.enabled\", false);\n";
            // The file is overwritten on every launch, so manual edits to user.js do not survive
            // the next start.
            File.WriteAllText(userJsPath, userJsContent);
        }
        catch { }

        // 6. Remove a stale parent.lock
        try
        {
            string parentLock = Path.Combine(profilePath, "parent.lock");
            if (File.Exists(parentLock))
            {
                // If the file cannot be deleted, for example because a running instance holds it,
                // the catch below swallows the error and the launch continues.
                File.Delete(parentLock);
            }
        }
        catch { }

        // 7. Remove cache invalidation entries from compatibility.ini
        try
        {
            string compatPath = Path.Combine(profilePath, "compatibility.ini");
            if (File.Exists(compatPath))
            {
                string compatContent = File.ReadAllText(compatPath);
                if (compatContent.Contains("InvalidateCaches=1"))
                {
                    // The CRLF form is replaced first and the bare form last. That order removes
                    // the line break together with the entry instead of leaving an empty line
                    // behind.
                    File.WriteAllText(compatPath, compatContent.Replace("InvalidateCaches=1\r\n", "").Replace("InvalidateCaches=1\n", "").Replace("InvalidateCaches=1", ""));
                }
            }
        }
        catch { }

        // 8. Reset the crash counter and purge overriding prefs in prefs.js
        try
        {
            string prefsPath = Path.Combine(profilePath, "prefs.js");
            if (File.Exists(prefsPath))
            {
                string prefsContent = File.ReadAllText(prefsPath);
                if (prefsContent.Contains("recent_crashes"))
                {
                    // Only non-negative integer values match. For example,
                    // user_pref("toolkit.startup.recent_crashes", 3); is rewritten with the value
                    // 0.
                    prefsContent = Regex.Replace(prefsContent, @"user_pref\(""toolkit\.startup\.recent_crashes"",\s*\d+\);", "user_pref(\"toolkit.startup.recent_crashes\", 0);");
                }
                // Ensure late-appended user_pref() statements in prefs.js cannot revert homepage/newtab
                prefsContent = Regex.Replace(prefsContent, @"user_pref\(""browser\.startup\.homepage"",\s*""[^""]*""\);[\r\n]*", "");
                // Removing these stored entries, together with any trailing line breaks, leaves
                // the values written to user.js as the only source for both settings.
                prefsContent = Regex.Replace(prefsContent, @"user_pref\(""browser\.newtab\.url"",\s*""[^""]*""\);[\r\n]*", "");
                // Remove graphics crash-guard and software/GPU fallback prefs
                prefsContent = Regex.Replace(prefsContent, @"user_pref\(""gfx\.crash-guard\.[^""]+"",\s*[^\)]+\);[\r\n]*", "");
                prefsContent = Regex.Replace(prefsContent, @"user_pref\(""gfx\.webrender\.software[^""]*"",\s*[^\)]+\);[\r\n]*", "");
                prefsContent = Regex.Replace(prefsContent, @"user_pref\(""layers\.gpu-process\.enabled"",\s*[^\)]+\);[\r\n]*", "");
                prefsContent = Regex.Replace(prefsContent, @"user_pref\(""gfx\.canvas\.accelerated"",\s*[^\)]+\);[\r\n]*", "");
                // Append legacy user stylesheets flag if missing
                if (!prefsContent.Contains("toolkit.legacyUserProfileCustomizations.stylesheets"))
                {
                    // The flag is appended only when its name appears nowhere in the text, which
                    // avoids adding a duplicate entry on every run.
                    prefsContent += "\nuser_pref(\"toolkit.legacyUserProfileCustomizations.stylesheets\", true);\n";
                }
                // The file is rewritten even when none of the replacements changed anything.
                File.WriteAllText(prefsPath, prefsContent);
            }
        }
        catch { }

        // 9. Wipe the sessionstore-backups and sessionstore.jsonlz4 on every run
        try
        {
            string sessionBackupsDir = Path.Combine(profilePath, "sessionstore-backups");
            if (Directory.Exists(sessionBackupsDir))
            {
                // The recursive flag deletes the folder's files and subfolders as well, and
                // Directory.Delete throws on a non-empty folder without it.
                Directory.Delete(sessionBackupsDir, true);
            }
            string sessionStorePath = Path.Combine(profilePath, "sessionstore.jsonlz4");
            if (File.Exists(sessionStorePath))
            {
                File.Delete(sessionStorePath);
            }
        }
        catch { }

        // 10. Construct launch arguments
        string arguments = string.Format(
            "-no-remote -profile \"{0}\" \"{1}\"",
            profilePath,
            wrapperUri
        );

        // The profile path and the URI are each quoted so that spaces in appRoot do not split them
        // into separate arguments. -no-remote makes the runtime start its own instance instead of
        // handing off to one already running.
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = geckoPath;
        startInfo.Arguments = arguments;
        startInfo.WorkingDirectory = appRoot;
        // Setting environment variables through ProcessStartInfo requires UseShellExecute to be
        // false. The child process receives a copy of the launcher's environment plus the two
        // added entries.
        startInfo.UseShellExecute = false;
        if (!string.IsNullOrEmpty(openFilePath))
        {
            // The document path is passed here unescaped, in addition to the escaped copy in the
            // URI query.
            startInfo.EnvironmentVariables["OP_LAUNCH_FILE"] = openFilePath;
        }
        if (firstRun)
        {
            startInfo.EnvironmentVariables["OP_FIRSTRUN"] = "1";
        }

        try
        {
            // The launcher does not wait for the child process. Main returns right after starting
            // it, so the launcher exits while the runtime keeps running.
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // The only failure the user is told about is a failed start. Errors in the earlier
            // profile steps stay silent.
            MessageBox.Show("Failed to launch OpenPublisher:\n" + ex.Message, "OpenPublisher Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
