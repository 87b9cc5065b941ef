/*
 * Finds a 64-bit Java 11 runtime for the launcher, or downloads and installs one. FindOrInstall
 * builds a list of candidate java.exe paths and returns the first one that Probe accepts. Probe
 * runs each candidate with its settings dump, collects stdout and stderr, and hands the text to
 * CompatibleOutput. If no candidate passes, Adoptium metadata picks a JRE zip, which is downloaded
 * into a temporary staging folder, checked against its checksum, probed, and then moved into the
 * runtimes folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorteZa
{
    internal static class JavaRuntime
    {
        public static bool CompatibleOutput(string text)
        {
            // All three properties must match, each on its own line, because (?m) makes ^ and $
            // line anchors. So "java.specification.version = 11" passes, while "= 1.8" or "= 11.0"
            // fail. The trailing \s* also absorbs the carriage return that AppendLine adds.
            return Regex.IsMatch(text, @"(?m)^\s*java\.specification\.version\s*=\s*11\s*$")
                && Regex.IsMatch(text, @"(?m)^\s*sun\.arch\.data\.model\s*=\s*64\s*$")
                && Regex.IsMatch(text, @"(?m)^\s*os\.arch\s*=\s*(amd64|x86_64)\s*$");
        }

        /// <summary>
        /// The timeout is in milliseconds. A missing file, a start failure, a nonzero exit, the
        /// timeout and cancellation all give false rather than an exception.
        /// </summary>
        public static bool Probe(string path, CancellationToken cancel, int timeout = 10000)
        {
            if (!File.Exists(path)) return false;
            var output = new System.Text.StringBuilder();
            // The output and error handlers can run at the same time on different threads, and
            // StringBuilder must not be written concurrently.
            var gate = new object();
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(path, "-XshowSettings:properties -version")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardError = true, RedirectStandardOutput = true
                    };
                    DataReceivedEventHandler read = (sender, e) =>
                    {
                        // Null Data marks the end of a stream. The 65536-character cap limits
                        // memory if the process floods its output, and lines past the cap are
                        // dropped.
                        if (e.Data != null) lock (gate) { if (output.Length < 65536) output.AppendLine(e.Data); }
                    };
                    process.OutputDataReceived += read;
                    process.ErrorDataReceived += read;
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    var timer = Stopwatch.StartNew();
                    // Polling every 100 ms lets the loop notice cancellation or the timeout while
                    // the process is still running.
                    while (!process.WaitForExit(100))
                        if (cancel.IsCancellationRequested || timer.ElapsedMilliseconds >= timeout)
                        {
                            // Kill throws InvalidOperationException if the process exits between
                            // the poll and the kill.
                            try { process.Kill(); } catch (InvalidOperationException) { }
                            return false;
                        }
                    // The untimed wait after the timed one lets the asynchronous readers finish,
                    // so all output is collected before it is checked.
                    process.WaitForExit();
                    return process.ExitCode == 0 && CompatibleOutput(output.ToString());
                }
            }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (IOException) { return false; }
        }

        public static string FindOrInstall(string directory, Downloader download,
            CancellationToken cancel, Action<string, int> status, LauncherLog log)
        {
            if (!Environment.Is64BitOperatingSystem)
                throw new IOException("TorteZa needs 64-bit Windows and 64-bit Java 11.");
            // List order sets priority: bundled jre first, then earlier installs, JAVA_HOME, and
            // finally the PATH folders.
            var candidates = new System.Collections.Generic.List<string> {
                Path.Combine(directory, "jre", "bin", "java.exe") };
            var runtimes = Path.Combine(directory, "runtimes");
            Directory.CreateDirectory(runtimes);
            foreach (var dir in Directory.GetDirectories(runtimes, "temurin-11-*"))
                candidates.Add(Path.Combine(dir, "bin", "java.exe"));
            var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!String.IsNullOrWhiteSpace(javaHome))
                candidates.Add(Path.Combine(javaHome.Trim('"'), "bin", "java.exe"));
            foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                if (!String.IsNullOrWhiteSpace(folder))
                {
                    // Path.Combine throws ArgumentException for entries with invalid path
                    // characters, and those entries are skipped.
                    try { candidates.Add(Path.Combine(folder.Trim().Trim('"'), "java.exe")); }
                    catch (ArgumentException) { }
                }

            foreach (var candidate in candidates)
            {
                cancel.ThrowIfCancellationRequested();
                if (Probe(candidate, cancel))
                {
                    log.Write("Using Java 11 x64: " + candidate);
                    return candidate;
                }
            }

            status("Installing compatible Java 11 (64-bit)…", -1);
            var metadataJson = download.Text("https://api.adoptium.net/v3/assets/latest/11/hotspot" +
                "?architecture=x64&image_type=jre&os=windows&vendor=eclipse");
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var metadata = serializer.DeserializeObject(metadataJson) as object[];
            if (metadata == null || metadata.Length == 0)
                throw new IOException("The Java runtime provider returned no compatible download.");
            // Only the first asset is used, and the casts assume the API's JSON shape.
            var item = (System.Collections.Generic.Dictionary<string, object>)metadata[0];
            var binary = (System.Collections.Generic.Dictionary<string, object>)item["binary"];
            var package = (System.Collections.Generic.Dictionary<string, object>)binary["package"];
            var sha = (string)package["checksum"];
            var uri = new Uri((string)package["link"]);
            // The checksum must be 64 lowercase hex characters, and the link must be https under
            // github.com/adoptium/.
            if (!Regex.IsMatch(sha, @"\A[a-f0-9]{64}\z") || uri.Scheme != "https" ||
                uri.Host != "github.com" || !uri.AbsolutePath.StartsWith("/adoptium/"))
                throw new IOException("The Java runtime download metadata is invalid.");
            // The folder name uses the first 12 hex characters of the checksum. Every temurin-11-*
            // folder was already probed above, so an existing folder here failed that probe and is
            // reported instead of being overwritten.
            var destination = Path.Combine(runtimes, "temurin-11-" + sha.Substring(0, 12));
            if (Directory.Exists(destination))
                throw new IOException("The installed Java runtime is damaged or blocked. See the launcher log: " +
                    destination);
            // A fresh GUID gives each attempt its own staging folder, so partial downloads never
            // collide.
            var staging = Path.Combine(runtimes, "staging-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                var archive = Path.Combine(staging, "runtime.zip");
                download.File(uri.AbsoluteUri, archive, p => status("Downloading Java 11…", p));
                if (LaunchFiles.Hash(archive) != sha)
                    throw new IOException("The Java download checksum did not match. Please retry.");
                var unpackFolder = Path.Combine(staging, "unpack");
                System.IO.Compression.ZipFile.ExtractToDirectory(archive, unpackFolder);
                var files = Directory.GetFiles(unpackFolder, "java.exe", SearchOption.AllDirectories);
                // An archive with no java.exe or with several is rejected.
                if (files.Length != 1 || !Probe(files[0], cancel))
                    throw new IOException("Downloaded Java cannot run. Check antivirus quarantine and available " +
                        "memory; see the launcher log.");
                // The runtime root is the parent of the bin folder holding java.exe, and that
                // whole tree is moved.
                var resolvedRoot = Directory.GetParent(Path.GetDirectoryName(files[0])).FullName;
                Directory.Move(resolvedRoot, destination);
                return Path.Combine(destination, "bin", "java.exe");
            }
            finally
            {
                // Staging is deleted only when its parent resolves to the runtimes folder. On
                // success it still holds the zip.
                if (Path.GetDirectoryName(Path.GetFullPath(staging)) == Path.GetFullPath(runtimes))
                    try { Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
