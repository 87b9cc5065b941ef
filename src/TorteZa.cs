/*
 * Downloads, verifies and starts a Java desktop client from a small Windows Forms window. When the
 * form is first shown, MainForm starts a background thread that holds a cross-process lock file,
 * fetches a text manifest through Downloader and parses it with ClientManifest. If the jar is
 * missing or its SHA-256 differs, it downloads into a temporary part file that LaunchFiles
 * installs only after the hash matches, then takes a Java path from JavaRuntime and runs the
 * client with its output redirected. Worker code touches controls only through Ui. LauncherLog is
 * shared by both threads and serialized by its own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace TorteZa;

static class Program {
    [STAThread]
    static void Main() {
        // These are process-wide settings, so they must be set before the first HttpWebRequest
        // that Downloader creates.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.Expect100Continue = false;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try { Application.Run(new MainForm()); }
        catch(Exception error) { MessageBox.Show("TorteZa could not start: " + error.Message, "TorteZa"); }
    }
}

sealed class MainForm : Form {
    const string Origin="https://game-downloads.example";
    readonly Label status; readonly ProgressBar bar; readonly Button retry, logs, safe;
    /// <summary>
    /// A single token source serves the whole form: closing cancels it, which aborts in-flight
    /// requests and stops retries, so a cancelled form cannot be restarted.
    /// </summary>
    readonly string dataDirectory; readonly LauncherLog log; readonly CancellationTokenSource cancel=new CancellationTokenSource();
    /// <summary>
    /// This flag is read and written only on the UI thread: in Start, in OnShown, and in the error
    /// callback posted through Ui. It keeps Retry, Safe mode and the first show from starting two
    /// worker threads.
    /// </summary>
    bool running;
    public MainForm() {
        dataDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorteZa");
        log=new LauncherLog(Path.Combine(dataDirectory,"logs"));
        log.Write("Launcher 1.1.0; OS="+Environment.OSVersion+"; OS64="+Environment.Is64BitOperatingSystem);
        Text="TorteZa"; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
        ClientSize=new Size(500,235); BackColor=Color.FromArgb(12,10,11); ForeColor=Color.FromArgb(239,233,224); Font=new Font("Segoe UI",10);
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var title=new Label{Text="TorteZa",Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.FromArgb(232,67,60),Bounds=new Rectangle(20,16,460,32)};
        status=new Label{Text="Starting…",Bounds=new Rectangle(20,56,460,85),ForeColor=Color.FromArgb(203,191,174)};
        bar=new ProgressBar{Bounds=new Rectangle(20,150,460,18),Style=ProgressBarStyle.Marquee};
        retry=new Button{Text="Retry",Bounds=new Rectangle(20,186,100,30),Enabled=false}; safe=new Button{Text="Safe mode",Bounds=new Rectangle(130,186,120,30),Enabled=false};
        logs=new Button{Text="Open logs",Bounds=new Rectangle(360,186,120,30)};
        foreach(var b in new[]{retry,safe,logs}) { b.FlatStyle=FlatStyle.Flat; b.BackColor=Color.FromArgb(45,39,34); }
        retry.Click+=(_,__)=>Start(false); safe.Click+=(_,__)=>Start(true); logs.Click+=(_,__)=>{ try{ Process.Start(new ProcessStartInfo(log.DirectoryPath){UseShellExecute=true}); } catch(Exception e){ MessageBox.Show(e.Message); } };
        Controls.AddRange(new Control[]{title,status,bar,retry,safe,logs});
        // The log is disposed only after the form has closed, so a failure callback queued during
        // closing can still write to it. After disposal, Write returns silently.
        FormClosing+=(_,e)=>cancel.Cancel(); FormClosed+=(_,e)=>log.Dispose();
    }
    protected override void OnShown(EventArgs e) { base.OnShown(e); if(!running) Start(false); }
    /// <summary>
    /// Posts the action to the UI thread without waiting for it. The call is dropped if the handle
    /// does not exist yet or the form is gone, and the InvalidOperationException catch covers a
    /// handle destroyed between the check and BeginInvoke.
    /// </summary>
    void Ui(Action action) {
        if(IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke((MethodInvoker)(()=>{ if(!IsDisposed) action(); })); }
        catch(InvalidOperationException) { }
    }
    /// <summary>
    /// A negative percent switches the bar to marquee mode, for example -1 while the download
    /// length is unknown. Any other value is clamped to 0..100, so 130 shows as 100.
    /// </summary>
    void Status(string text,int percent) {
        Ui(()=>{ status.Text=text; bar.Style=percent<0?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous; if(percent>=0) bar.Value=Math.Max(0,Math.Min(100,percent)); });
    }
    void Start(bool safeMode) {
        if(running) return;
        running=true; retry.Enabled=safe.Enabled=false;
        // A completed run closes the form. Cancellation is swallowed because the form is already
        // closing. Any other failure is logged, restores the window (it may have been hidden
        // during launch) and re-enables Retry and Safe mode by clearing running.
        new Thread(()=>{
            try { Run(safeMode); Ui(Close); }
            catch(OperationCanceledException) { }
            catch(Exception error) { log.Write(error.ToString()); Ui(()=>{ Show(); WindowState=FormWindowState.Normal; status.Text=error.Message+"\nUse Open logs for the full startup error."; bar.Style=ProgressBarStyle.Continuous; bar.Value=0; running=false; retry.Enabled=safe.Enabled=true; }); }
        }){IsBackground=true}.Start();
    }
    void Run(bool safeMode) {
        var downloader=new Downloader(cancel.Token);
        Status("Checking for client updates…",-1);
        ClientManifest manifest; string java; string jar;
        FileStream updateLock;
        // FileShare.None makes a second launcher's open fail with IOException while this stream is
        // held. The lock covers the manifest, the jar install and the Java check, and it is
        // released before the client starts.
        try { updateLock=new FileStream(Path.Combine(dataDirectory,"launcher-update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
        catch(IOException error) { throw new IOException("Another launcher is updating. Wait for it to finish, then click Retry.",error); }
        using(updateLock) {
            manifest=ClientManifest.Parse(downloader.Text(Origin+"/downloads/launcher.txt"));
            log.Write("Published client: "+manifest.File+"; Java="+manifest.Java);
            jar=Path.Combine(dataDirectory,manifest.File);
            if(!File.Exists(jar) || LaunchFiles.Hash(jar)!=manifest.Hash) {
                // A GUID-suffixed part file keeps the installed jar untouched until the new bytes
                // pass the checksum. The finally removes the part whenever install did not consume
                // it, for example after a hash mismatch.
                var part=jar+"."+Guid.NewGuid().ToString("N")+".part";
                try { downloader.File(Origin+"/downloads/"+manifest.File,part,p=>Status("Downloading TorteZa…",p)); LaunchFiles.InstallVerified(part,jar,manifest.Hash); }
                finally { if(File.Exists(part)) File.Delete(part); }
            }
            Status("Checking Java 11 (64-bit)…",-1);
            java=JavaRuntime.FindOrInstall(dataDirectory,downloader,cancel.Token,Status,log);
        }
        cancel.Token.ThrowIfCancellationRequested();
        Status("Starting TorteZa…",-1);
        // The crash-log path is quoted because the user's profile path may contain spaces. The JVM
        // expands %p to its own process id.
        var arguments=new System.Text.StringBuilder(string.Join(" ",manifest.Flags)); arguments.Append(" ").Append(LaunchFiles.Quote("-XX:ErrorFile="+Path.Combine(log.DirectoryPath,"java-crash-%p.log")));
        arguments.Append(" -cp ").Append(LaunchFiles.Quote(jar))
            .Append(" "+manifest.Main);
        if(safeMode) arguments.Append(" --safe-mode");
        log.Write("Launching "+java+" "+arguments);
        using(var p=new Process()) {
            p.StartInfo=new ProcessStartInfo(java,arguments.ToString()){WorkingDirectory=dataDirectory,UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true};
            p.OutputDataReceived+=(sender,e)=>{ if(e.Data!=null) log.Write("client: "+e.Data); };
            p.ErrorDataReceived+=(sender,e)=>{ if(e.Data!=null) log.Write("client stderr: "+e.Data); };
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // The client is watched for 4 seconds before the launcher window is hidden. Polling
            // every 250 ms keeps that delay close to 4 seconds.
            var timer=Stopwatch.StartNew(); bool hidden=false;
            while(!p.WaitForExit(250))
                if(!hidden && timer.ElapsedMilliseconds>=4000) { hidden=true; Ui(Hide); }
            // The parameterless wait also waits for the redirected output and error streams to
            // finish, so the last client lines are logged before the exit code.
            p.WaitForExit();
            log.Write("Client exited with code "+p.ExitCode+" after "+timer.Elapsed.TotalSeconds.ToString("F1")+" seconds.");
            // A clean exit within 4 seconds is still treated as a startup failure. For example,
            // exit 0 after 2.5 s throws, while exit 0 after 60 s ends the run normally.
            if(p.ExitCode!=0 || timer.ElapsedMilliseconds<4000) throw new IOException("The client closed during startup or reported an error (exit "+p.ExitCode+"). Try Safe mode to disable optional plugins.");
        }
    }
}

sealed class ClientManifest {
    public string File;public string Hash;public string Main="com.rhaven.Client";public string Version="";public int Java=11;
    public readonly List<string> Flags=new List<string>();
    /// <summary>
    /// Reads name=value lines split at the first '='. Lines with no name or no '=' are skipped, and
    /// unknown names are ignored but still count toward the duplicate check. Only jvm may repeat,
    /// and each repeat adds one option to Flags.
    /// </summary>
    public static ClientManifest Parse(string text) {
        var m=new ClientManifest();
        var names=new HashSet<string>();
        foreach(var line in text.Split('\n')) {
            var item=line.Trim();
            var split=item.IndexOf('=');
            if(split<1) continue;
            var name=item.Substring(0,split);
            var value=item.Substring(split+1);
            if(name!="jvm" && !names.Add(name)) throw new IOException("Duplicate field in the client manifest.");
            switch(name) {
                case "jar": m.File=value; break;
                case "sha256": m.Hash=value.ToLowerInvariant(); break;
                case "main": m.Main=value; break;
                case "version": m.Version=value; break;
                case "java":
                    if(!int.TryParse(value,out m.Java)) throw new IOException("Invalid Java version in the manifest.");
                    break;
                case "jvm":
                    if(!System.Text.RegularExpressions.Regex.IsMatch(value,@"\A-[A-Za-z0-9:.=+,_/-]{1,120}\z")) throw new IOException("Invalid JVM option in the manifest.");
                    // Any -Xms option from the manifest is dropped, because the parser always
                    // appends its own -Xms256m at the end.
                    if(!value.StartsWith("-Xms",StringComparison.Ordinal)) m.Flags.Add(value);
                    break;
            }
        }
        if(string.IsNullOrEmpty(m.File)) throw new IOException("No client has been published yet.");
        // The jar name must embed the first 12 hex digits of the lowercase hash. A hash starting
        // with 0123456789ab therefore requires TorteZa-0123456789ab.jar. The name also becomes a
        // path under the data directory, and this pattern allows no separators.
        if(!System.Text.RegularExpressions.Regex.IsMatch(m.File,@"\ATorteZa-[a-f0-9]{12}\.jar\z") || m.Hash==null || !System.Text.RegularExpressions.Regex.IsMatch(m.Hash,@"\A[a-f0-9]{64}\z") || m.File!="TorteZa-"+m.Hash.Substring(0,12)+".jar")
            throw new IOException("The published client name or SHA-256 checksum is invalid.");
        if(m.Main!="com.rhaven.Client") throw new IOException("Unsupported client entry point.");
        if(m.Java!=11) throw new IOException("This client requires an updated launcher (unsupported Java version).");
        // The manifest may set the heap maximum. Without any -Xmx option, 2 GB is used.
        if(!m.Flags.Exists(f=>f.StartsWith("-Xmx",StringComparison.Ordinal))) m.Flags.Add("-Xmx2g");
        m.Flags.Add("-Xms256m");
        return m;
    }
}

/// <summary>
/// Writes timestamped UTC lines to a per-run file that other processes can read while it is open.
/// AutoFlush keeps the file current if the launcher is killed.
/// </summary>
sealed class LauncherLog : IDisposable {
    readonly StreamWriter writer; readonly object gate=new object(); long characters; bool closed;
    public readonly string DirectoryPath,FilePath;
    public LauncherLog(string directory) {
        DirectoryPath=directory; Directory.CreateDirectory(directory);
        // Logs last written more than 14 days ago are deleted. A file that is locked or denied is
        // left in place without failing the launcher.
        foreach(var old in Directory.GetFiles(directory,"launcher-*.log")) {
            if(File.GetLastWriteTimeUtc(old)<DateTime.UtcNow.AddDays(-14)) { try { File.Delete(old); } catch(IOException){ } catch(UnauthorizedAccessException){ } }
        }
        FilePath=Path.Combine(directory,"launcher-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+Process.GetCurrentProcess().Id+".log");
        writer=new StreamWriter(new FileStream(FilePath,FileMode.CreateNew,FileAccess.Write,FileShare.ReadWrite),new System.Text.UTF8Encoding(false)){AutoFlush=true};
    }
    public void Write(string message) {
        lock(gate) {
            // The limit counts UTF-16 characters, not bytes. The line that crosses 4,194,304
            // characters is written, then one marker line follows, and every later call returns
            // early.
            if(closed || characters>4*1024*1024) return;
            var line=DateTime.UtcNow.ToString("O")+" "+message; writer.WriteLine(line); characters+=line.Length;
            if(characters>4*1024*1024) writer.WriteLine("Log size limit reached.");
        }
    }
    public void Dispose() { lock(gate) { closed=true; writer.Dispose(); } }
}

/// <summary>
/// Fetches one URL at a time with per-read and total timeouts, restarting failed transfers from the
/// beginning up to the attempt count.
/// </summary>
sealed class Downloader {
    readonly CancellationToken cancel; readonly int timeout,totalTimeout,attempts;
    const long FileLimit=512L*1024L*1024L;
    public Downloader(CancellationToken cancel,int timeout=30000,int totalTimeout=900000,int attempts=3) { this.cancel=cancel;this.timeout=timeout;this.totalTimeout=totalTimeout;this.attempts=attempts; }
    public string Text(string url) {
        // The manifest is capped at 1 MiB and decoded as UTF-8.
        using(var stream=new MemoryStream()) { Transfer(url,stream,null,1024*1024); return System.Text.Encoding.UTF8.GetString(stream.ToArray()); }
    }
    public void File(string url,string path,Action<int> progress) {
        try {
            using(var stream=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.None)) Transfer(url,stream,progress,FileLimit);
        } catch {
            try { System.IO.File.Delete(path); } catch(IOException){ }
            throw;
        }
    }
    void Transfer(string url,Stream output,Action<int> progress,long limit) {
        for(int attempt=1;;attempt++) {
            cancel.ThrowIfCancellationRequested();
            var request=(HttpWebRequest)WebRequest.Create(url);
            request.UserAgent="TorteZaLauncher/1.1";request.Timeout=timeout;request.ReadWriteTimeout=timeout;request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            try {
                // Cancellation and the total-time timer both abort the request. The resulting
                // WebException is retried on timeout but turned back into
                // OperationCanceledException at the first line of the catch.
                using(cancel.Register(request.Abort))
                using(var guard=new System.Threading.Timer(_=>request.Abort(),null,totalTimeout,Timeout.Infinite))
                using(var response=(HttpWebResponse)request.GetResponse())
                using(var input=response.GetResponseStream()) {
                    if(response.ContentLength>limit) throw new IOException("The download is larger than expected.");
                    // Each attempt truncates the output, so a retry never appends to bytes left by
                    // an earlier failed attempt.
                    output.Position=0;output.SetLength(0);
                    // Starting reported at -2 guarantees the first chunk reports progress, even -1
                    // for an unknown length.
                    var buffer=new byte[65536];long total=0;int reported=-2;int read;
                    while((read=input.Read(buffer,0,buffer.Length))>0) {
                        cancel.ThrowIfCancellationRequested();
                        total+=read;if(total>limit) throw new IOException("The download is larger than expected.");
                        output.Write(buffer,0,read);
                        // For example, 65,536 bytes of a 200,000-byte response gives 32 percent.
                        // With no Content-Length, -1 keeps the bar in marquee mode.
                        int percent=response.ContentLength>0?(int)(total*100/response.ContentLength):-1;
                        if(progress!=null && percent!=reported) { progress(percent); reported=percent; }
                    }
                    // An empty body always fails. A body shorter or longer than the declared
                    // length also fails, and both cases count toward the retry limit.
                    if(total==0 || (response.ContentLength>=0 && total!=response.ContentLength)) throw new IOException("The download was interrupted.");
                    return;
                }
            } catch(Exception error) {
                cancel.ThrowIfCancellationRequested();
                // Only I/O and web errors are retried. The waits grow as 500 ms and then 1000 ms
                // for three attempts, and cancellation during a wait ends the loop.
                if(!(error is IOException || error is WebException)) throw;
                if(attempt>=attempts) throw new IOException("Download failed after "+attempts+" attempts. Check your connection and retry. "+error.Message,error);
                if(cancel.WaitHandle.WaitOne(500*attempt)) cancel.ThrowIfCancellationRequested();
            }
        }
    }
}

static class LaunchFiles {
    public static string Hash(string path) { using(var sha=System.Security.Cryptography.SHA256.Create()) using(var stream=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
    public static void InstallVerified(string part,string destination,string hash) {
        if(Hash(part)!=hash) throw new IOException("The download checksum did not match. The previous client has been kept. Please retry.");
        // File.Replace swaps the verified part over an existing jar. Without one, the part is
        // simply moved into place.
        if(File.Exists(destination)) File.Replace(part,destination,null); else File.Move(part,destination);
    }
    /// <summary>
    /// Wraps the value in double quotes for the Windows argument parser. Backslashes before an
    /// embedded quote are doubled and the quote escaped, so a\" becomes a\\\". Trailing backslashes
    /// are doubled so they cannot escape the closing quote.
    /// </summary>
    public static string Quote(string value) { return "\"" + System.Text.RegularExpressions.Regex.Replace(value, @"(\\*)\""", "$1$1\\\"").ReplaceTrailingBackslashes() + "\""; }
    static string ReplaceTrailingBackslashes(this string value) { return System.Text.RegularExpressions.Regex.Replace(value, @"\\+$", m => m.Value + m.Value); }
}
