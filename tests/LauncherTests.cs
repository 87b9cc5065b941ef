/*
 * Drives the launcher end to end and tests its parts one by one. The constructor points the
 * default web proxy, XDG_DATA_HOME and JAVA_HOME at per-test places, and Dispose writes back the
 * two served files, restores PATH and deletes the temp folder. Window runs the real MainForm,
 * records each status text and clicks buttons through a callback, then returns the newest log. The
 * java.exe at Stub prints the probe settings, or checks the jar for the main class, prints its
 * arguments and sleeps six seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TorteZa.Tests;

// Runs against the stand-ins that stubs/test serves: STUB_PROXY is their proxy, STUB_SITE the folder
// they serve. Each test gets its own data folder; the published files it changes are put back after it.
public sealed class LauncherTests : IDisposable {
    /// <summary>
    /// Four levels up from the test binaries, as in tests/bin/&lt;config&gt;/&lt;framework&gt;, is
    /// the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// If STUB_SITE is unset, Site is null and Path.Combine below throws during type
    /// initialisation, so every test fails.
    /// </summary>
    static readonly string Stub = Path.Combine(Root, "stubs", "jvm", "bin", "java.exe"), Site = Environment.GetEnvironmentVariable("STUB_SITE");
    static readonly string Downloads = Path.Combine(Site, "game-downloads.example", "downloads"), Manifest = Path.Combine(Downloads, "launcher.txt");
    /// <summary>
    /// Tests overwrite this answer to feed JavaRuntime bad release metadata.
    /// </summary>
    static readonly string Service = Path.Combine(Site, "api.adoptium.net", "v3", "assets", "latest", "11", "hotspot");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own home; path keeps PATH
    /// for Dispose, since one test changes it.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "torteza-" + Guid.NewGuid().ToString("N")), data, path = Environment.GetEnvironmentVariable("PATH");
    /// <summary>
    /// Original texts, read by tests after they overwrite the files and written back by Dispose.
    /// </summary>
    readonly Dictionary<string, string> published = new[] { Manifest, Service }.ToDictionary(p => p, File.ReadAllText);
    /// <summary>
    /// Suffix of every failure status the tests wait for.
    /// </summary>
    const string Failed = "Use Open logs for the full startup error.";
    List<string> statuses, opened; bool hidden;

    public LauncherTests() {
        // Sets the process-wide default proxy, so requests that use the default proxy reach the
        // served folder.
        WebRequest.DefaultWebProxy = new WebProxy(Environment.GetEnvironmentVariable("STUB_PROXY"));
        // Window reads logs from home/TorteZa, so the launcher's runs must put their data there.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // Makes Stub a Java candidate; tests that need an install clear JAVA_HOME.
        Environment.SetEnvironmentVariable("JAVA_HOME", Path.Combine(Root, "stubs", "jvm"));
        Directory.CreateDirectory(data = Path.Combine(home, "TorteZa"));
    }
    public void Dispose() {
        // Runs after every test, including failed ones, so an overwritten manifest never leaks
        // into the next test.
        foreach (var file in published) File.WriteAllText(file.Key, file.Value);
        Environment.SetEnvironmentVariable("PATH", path);
        // A delete failure is dropped so it can't replace the test's own result.
        try { Directory.Delete(home, true); } catch (IOException) { }
    }

    // Shows the real window on its own STA thread, as Program.Main does, until it closes. `act` sees each
    // status text and names a button to click or "Close"; without it a failed run closes the window.
    // Returns the launcher log of the last run.
    string Window(Func<string, string> act = null) {
        // Reset per call, so a second Window call in one test sees only its own run's statuses.
        statuses = new List<string>(); hidden = false;
        var thread = new Thread(() => {
            // The status label is taken to be the last Label; closing keeps a hide during closing
            // from counting as hidden.
            var form = new MainForm(); var status = form.Controls.OfType<Label>().Last(); var closing = false;
            status.TextChanged += (_, __) => {
                statuses.Add(status.Text);
                // With no act, only a status ending in Failed closes the window; any other status
                // clicks nothing.
                var click = act != null ? act(status.Text) : status.Text.EndsWith(Failed) ? "Close" : null;
                // BeginInvoke runs the click after the TextChanged handler returns, not inside the
                // label update; exactly one button must carry the text.
                if (click != null) form.BeginInvoke((Action)(() => { if (click == "Close") form.Close(); else form.Controls.OfType<Button>().Single(b => b.Text == click).PerformClick(); }));
            };
            // Title first, then each control's text, with " (off)" marking disabled ones.
            form.Shown += (_, __) => opened = new[] { form.Text }.Concat(form.Controls.Cast<Control>().Select(c => c.Text + (c.Enabled ? "" : " (off)"))).ToList();
            form.FormClosing += (_, __) => closing = true;
            // Once set, hidden stays true for the rest of the run.
            form.VisibleChanged += (_, __) => hidden |= !form.Visible && !closing;
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        // Fails the test instead of hanging if the window never closes.
        Assert.True(thread.Join(60000), "The window did not close.");
        // Max picks the path that sorts last, taken as the last run's log, so log names must sort
        // in run order.
        return File.ReadAllText(Directory.GetFiles(Path.Combine(data, "logs")).Max());
    }

    // Fails a first run by holding the update lock, as a second launcher would, then clicks `button`.
    string AfterAFailedRun(string button) {
        // This open handle takes the part of another launcher holding the lock, so the first run
        // fails.
        var held = new FileStream(Path.Combine(data, "launcher-update.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        var failures = new List<string>();
        // The first failure releases the lock and clicks the button; a later failure closes the
        // window, which Assert.Single then rejects.
        var log = Window(text => { if (!text.EndsWith(Failed)) return null; failures.Add(text); held.Dispose(); return failures.Count == 1 ? button : "Close"; });
        Assert.StartsWith("Another launcher is updating. Wait for it to finish, then click Retry.", Assert.Single(failures));
        Assert.Contains("Client exited with code 0", log);
        return log;
    }

    /// <summary>
    /// Takes the 64-hex checksum from the original service answer.
    /// </summary>
    string Checksum() => Regex.Match(published[Service], "\"checksum\": \"([a-f0-9]{64})\"").Groups[1].Value;
    /// <summary>
    /// Searches or installs Java in data with no cancellation and a no-op progress callback, and
    /// returns the chosen java.exe.
    /// </summary>
    string Find() { using (var log = new LauncherLog(Path.Combine(data, "logs"))) return JavaRuntime.FindOrInstall(data, new Downloader(CancellationToken.None), CancellationToken.None, (_, __) => { }, log); }
    /// <summary>
    /// Reads every process's cmdline; unreadable entries count as not running.
    /// </summary>
    static bool ClientRunning() => Directory.GetDirectories("/proc").Any(d => { try { return File.ReadAllText(d + "/cmdline").Contains("com.rhaven.Client"); } catch (Exception) { return false; } });

    [Fact]
    public void StartShowsTheWindowAndRunsAtOnceAndClosingItCancelsTheRun() {
        // Closes at the first Java check, before any launch could start.
        var log = Window(text => text.StartsWith("Checking Java") ? "Close" : null);
        Assert.Equal(new[] { "TorteZa", "TorteZa", "Starting…", "", "Retry (off)", "Safe mode (off)", "Open logs" }, opened);
        Assert.Contains("Published client: ", log);
        // The client sleeps six seconds, so one that had started would still be listed after
        // three.
        Thread.Sleep(3000);
        Assert.False(ClientRunning(), "A closed window started the client.");
    }

    [Fact]
    public void UpdateReplacesAStaleClientAndLaunchesAMatchingOneWithoutDownload() {
        var manifest = ClientManifest.Parse(published[Manifest]); var jar = Path.Combine(data, manifest.File);
        // Content that can't match the manifest hash forces a download.
        File.WriteAllText(jar, "stale");
        Assert.Contains("Client exited with code 0", Window());
        Assert.Contains("Downloading TorteZa…", statuses);
        Assert.Equal(manifest.Hash, LaunchFiles.Hash(jar));
        // The second run finds a matching jar, so it must not download, and no .part file may
        // remain.
        Assert.Contains("Client exited with code 0", Window());
        Assert.DoesNotContain("Downloading TorteZa…", statuses);
        Assert.Empty(Directory.GetFiles(data, "*.part"));
    }

    [Fact]
    public void LaunchStartsTheClientWithItsFlagsHidesTheWindowAndClosesWhenItEndsWell() {
        var log = Window(); var jar = Path.Combine(data, ClientManifest.Parse(published[Manifest]).File);
        // The default heap flags come first, then the quoted crash-log pattern with %p and the
        // quoted jar.
        Assert.Contains("Launching " + Stub + " -Xmx2g -Xms256m \"-XX:ErrorFile=" + Path.Combine(data, "logs", "java-crash-%p.log") + "\" -cp \"" + jar + "\" com.rhaven.Client" + Environment.NewLine, log);
        Assert.Contains("client: Playing com.rhaven.Client", log);
        Assert.Contains("Client exited with code 0", log);
        // The window must hide while the client runs.
        Assert.True(hidden);
    }

    [Fact]
    public void AClientThatFailsAtStartupShowsTheStartupError() {
        // The published JRE zip serves as a jar without the client's main class.
        var sha = Checksum(); var name = "TorteZa-" + sha.Substring(0, 12) + ".jar";
        // The zip holds no com/rhaven/Client.class, so the client prints the load error and exits
        // 1; the name repeats the hash's first 12 characters, as the manifest requires.
        File.Copy(Directory.GetFiles(Path.Combine(Site, "github.com"), "*.zip", SearchOption.AllDirectories).Single(), Path.Combine(Downloads, name), true);
        File.WriteAllText(Manifest, "jar=" + name + "\nsha256=" + sha + "\n");
        var log = Window();
        Assert.StartsWith("The client closed during startup or reported an error (exit 1).", statuses.Last());
        Assert.Contains("Could not find or load main class com.rhaven.Client", log);
    }

    [Fact]
    public void RetryStartsANewRunAfterAFailedOne() => Assert.DoesNotContain("--safe-mode", AfterAFailedRun("Retry"));

    [Fact]
    public void SafeModeStartsARunThatPassesSafeModeToTheClient() {
        var log = AfterAFailedRun("Safe mode");
        // --safe-mode follows the main class, and the client's echo shows it arrived.
        Assert.Matches(@"Launching .* com\.rhaven\.Client --safe-mode\r?\n", log);
        Assert.Matches(@"client: Playing com\.rhaven\.Client with: .* com\.rhaven\.Client --safe-mode\r?\n", log);
    }

    [Fact]
    public void FindJavaTakesTheFirstCandidateThatPassesTheProbe() {
        Directory.CreateDirectory(Path.Combine(data, "jre", "bin"));
        // A file that fails the probe must be skipped.
        File.WriteAllText(Path.Combine(data, "jre", "bin", "java.exe"), "not a program");
        var runtime = Path.Combine(data, "runtimes", "temurin-11-000000000000", "bin", "java.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(runtime)); File.Copy(Stub, runtime);
        // An installed runtime wins over JAVA_HOME; once it is removed, JAVA_HOME is used.
        Assert.Equal(runtime, Find());
        Directory.Delete(Path.Combine(data, "runtimes"), true);
        Assert.Equal(Stub, Find());
        Environment.SetEnvironmentVariable("JAVA_HOME", null);
        // PATH entries split on ';' and may be quoted; the missing first entry is passed over.
        Environment.SetEnvironmentVariable("PATH", "/nowhere;\"" + Path.GetDirectoryName(Stub) + "\"");
        Assert.Equal(Stub, Find());
    }

    [Fact]
    public void InstallJavaPutsTheServiceRuntimeInPlace() {
        Environment.SetEnvironmentVariable("JAVA_HOME", null);
        // The install folder is named with the first 12 hex characters of the checksum.
        var runtime = Path.Combine(data, "runtimes", "temurin-11-" + Checksum().Substring(0, 12));
        Assert.Equal(Path.Combine(runtime, "bin", "java.exe"), Find());
        Assert.Equal(new[] { runtime }, Directory.GetDirectories(Path.Combine(data, "runtimes")));
    }

    [Fact]
    public void InstallJavaRefusesBadMetadataAMismatchedDownloadAndADamagedRuntime() {
        Environment.SetEnvironmentVariable("JAVA_HOME", null);
        var good = published[Service]; var sha = Checksum();
        // Each case rewrites the service answer and expects an IOException naming the cause.
        void Refused(string answer, string message) { File.WriteAllText(Service, answer); Assert.Contains(message, Assert.Throws<IOException>(() => Find()).Message); }
        Refused("[]", "returned no compatible download");
        // Only lowercase hex is accepted; the next three cases change the scheme, host or GitHub
        // owner.
        Refused(good.Replace(sha, sha.ToUpperInvariant()), "metadata is invalid");
        Refused(good.Replace("https://github.com/", "http://github.com/"), "metadata is invalid");
        Refused(good.Replace("https://github.com/", "https://example.com/"), "metadata is invalid");
        Refused(good.Replace("github.com/adoptium/", "github.com/other/"), "metadata is invalid");
        Refused(good.Replace(sha, new string('0', 64)), "checksum did not match");
        // No refused download leaves a runtime folder behind.
        Assert.Empty(Directory.GetDirectories(Path.Combine(data, "runtimes")));
        // An empty folder under the expected name must count as damaged, not installed.
        Directory.CreateDirectory(Path.Combine(data, "runtimes", "temurin-11-" + sha.Substring(0, 12)));
        Refused(good, "damaged or blocked");
    }

    [Fact]
    public void ProbeTakesOnlyA64BitJava11() {
        const string java11 = "Property settings:\r\n    java.specification.version = 11\r\n    os.arch = amd64\r\n    sun.arch.data.model = 64\r\n";
        Assert.True(JavaRuntime.CompatibleOutput(java11));
        Assert.True(JavaRuntime.CompatibleOutput(java11.Replace("amd64", "x86_64")));
        // Rejects Java 17, a 32-bit model, ARM and a line without the expected indent.
        foreach (var (from, to) in new[] { ("= 11", "= 17"), ("= 64", "= 32"), ("amd64", "aarch64"), ("    java.", "x java.") })
            Assert.False(JavaRuntime.CompatibleOutput(java11.Replace(from, to)), to);
        Assert.False(JavaRuntime.Probe(Path.Combine(data, "missing.exe"), CancellationToken.None));
    }

    [Fact]
    public void ManifestTakesJvmFlagsAndAddsTheHeapDefaults() {
        const string jar = "jar=TorteZa-aaaaaaaaaaaa.jar\nsha256=";
        var sha = new string('a', 64);
        // Shows that CRLF, an uppercase hash, a comment, an empty key and an unknown version field
        // are accepted.
        var manifest = ClientManifest.Parse(jar.Replace("\n", "\r\n") + sha.ToUpperInvariant() + "\r\n# note\r\n=x\r\njvm=-Xss2m\r\njvm=-Xms1g\r\nversion=1.2\r\n");
        Assert.Equal(sha, manifest.Hash);
        // -Xmx2g is added when absent, and -Xms1g gives way to -Xms256m, while -Xmx4g below
        // replaces the default.
        Assert.Equal(new[] { "-Xss2m", "-Xmx2g", "-Xms256m" }, manifest.Flags);
        Assert.Equal(new[] { "-Xmx4g", "-Xms256m" }, ClientManifest.Parse(jar + sha + "\njvm=-Xmx4g").Flags);
    }

    [Fact]
    public void ManifestRefusesWhatCouldStartTheWrongClient() {
        // Each case adds one flaw to a valid manifest, or drops the hash, and expects its message.
        var valid = "jar=TorteZa-aaaaaaaaaaaa.jar\nsha256=" + new string('a', 64) + "\n";
        foreach (var (text, message) in new[] {
            ("version=1\n", "No client"), (valid + "jar=TorteZa-aaaaaaaaaaaa.jar", "Duplicate field"),
            (valid + "jvm=-Dname=a b", "JVM option"), (valid + "jvm=Xmx1g", "JVM option"),
            (valid.Replace("sha256=a", "sha256=b"), "name or SHA-256"), (valid.Replace(".jar", ".exe"), "name or SHA-256"),
            ("jar=TorteZa-aaaaaaaaaaaa.jar", "name or SHA-256"), (valid + "main=com.other.Main", "entry point"),
            (valid + "java=17", "unsupported Java version"), (valid + "java=eleven", "Invalid Java version") })
            Assert.Contains(message, Assert.Throws<IOException>(() => ClientManifest.Parse(text)).Message);
    }

    [Fact]
    public void DownloaderGivesUpAfterItsAttemptsOrAtOnceWhenCancelled() {
        const string origin = "https://game-downloads.example/downloads/";
        // The missing file fails each attempt, and its partial download must be gone afterwards.
        var part = Path.Combine(data, "missing.part"); var timer = System.Diagnostics.Stopwatch.StartNew();
        Assert.StartsWith("Download failed after 3 attempts.", Assert.Throws<IOException>(() => new Downloader(CancellationToken.None).File(origin + "missing.jar", part, _ => { })).Message);
        Assert.InRange(timer.ElapsedMilliseconds, 1500, 2999); // waits of 500 and 1000 ms between three attempts
        Assert.False(File.Exists(part));
        var big = Path.Combine(Downloads, "big.txt");
        // One byte over 1 MiB must be refused by Text.
        File.WriteAllText(big, new string('x', 1024 * 1024 + 1));
        try { Assert.EndsWith("The download is larger than expected.", Assert.Throws<IOException>(() => new Downloader(CancellationToken.None).Text(origin + "big.txt")).Message); }
        finally { File.Delete(big); }
        // An already cancelled token gives OperationCanceledException, not the download failure
        // IOException.
        Assert.Throws<OperationCanceledException>(() => new Downloader(new CancellationToken(true)).Text(origin + "launcher.txt"));
    }

    [Fact]
    public void AChecksumMismatchKeepsThePreviousClient() {
        var jar = Path.Combine(data, "TorteZa-aaaaaaaaaaaa.jar");
        // "broken" can't hash to all 'a's, so the install must fail and keep "previous".
        File.WriteAllText(jar, "previous"); File.WriteAllText(jar + ".part", "broken");
        Assert.StartsWith("The download checksum did not match. The previous client has been kept.",
            Assert.Throws<IOException>(() => LaunchFiles.InstallVerified(jar + ".part", jar, new string('a', 64))).Message);
        Assert.Equal("previous", File.ReadAllText(jar));
    }

    [Fact]
    public void QuoteKeepsEachArgumentWhole() {
        // A trailing backslash is doubled before the closing quote; in the next case, a backslash
        // before a quote becomes three backslashes and the quote.
        Assert.Equal(@"""C:\a\\""", LaunchFiles.Quote(@"C:\a\"));
        Assert.Equal(@"""a\\\""b c""", LaunchFiles.Quote(@"a\""b c"));
    }

    [Fact]
    public void LogKeepsOneFileARunRemovesOldOnesAndStopsAtItsLimit() {
        var folder = Path.Combine(data, "logs"); var old = Path.Combine(folder, "launcher-old.log"); var recent = Path.Combine(folder, "launcher-recent.log");
        Directory.CreateDirectory(folder); File.WriteAllText(old, ""); File.WriteAllText(recent, "");
        // The 15-day-old log must be removed and the 13-day-old one kept.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-15)); File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-13));
        var log = new LauncherLog(folder);
        // Six 1 MiB writes exceed the limit: four fit, then the limit line is written.
        for (var i = 0; i < 6; i++) log.Write(new string('x', 1024 * 1024));
        // A write after Dispose must neither throw nor add to the file.
        log.Dispose(); log.Write("after close");
        Assert.Equal(new[] { log.FilePath, recent }.OrderBy(p => p), Directory.GetFiles(folder).OrderBy(p => p));
        var lines = File.ReadAllLines(log.FilePath);
        Assert.Equal(5, lines.Length);
        Assert.Equal("Log size limit reached.", lines[4]);
    }
}
