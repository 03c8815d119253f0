/*
 * Controls an external executable, launching it, keeping it updated and talking to it over a named
 * pipe. start clears the status text, and if the agent is not running it first downloads a newer
 * version when the online version info reports one, then launches the file and polls a named
 * system mutex until the agent appears, and finally sends "start" through the pipe. stop sends
 * "stop" only when isStarted says the agent is on. isRunning treats an active download or the
 * presence of that mutex as running and logs "Stopped." once when a previously seen agent
 * disappears. Every step and every pipe answer line after the first is appended to statusMessage
 * through Log.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Reflection;

namespace Meltalor.Extractor.App;

class LiJump
{
    private readonly string _jumpFilePath;

    public bool isDownloading { get; private set; }

    private readonly string _googleClientId;
    private bool _isExecuted = false;

    public string statusMessage { get; private set; }

    public void Log(string message)
    {
        // Appends with a newline and then trims the whole text, so the first message carries no
        // leading newline: "" plus "\nLoading..." becomes "Loading...".
        statusMessage = statusMessage ?? "";
        statusMessage += "\n" + message;
        statusMessage = statusMessage.Trim();
    }

    public LiJump(string jumpFilePath, string googleClientId)
    {
        _jumpFilePath = jumpFilePath ?? throw new ArgumentNullException(nameof(jumpFilePath));
        _googleClientId = googleClientId;
    }

    #region Ipc

    /// <summary>
    /// Named system mutex requested with initial ownership when the object is built; the fixed name
    /// makes it visible to other processes.
    /// </summary>
    Mutex _jumpUiMutex = new Mutex(true, "JumpAgentUI");

    /// <summary>
    /// Sends one request and reads the whole reply; ReadToEndAsync completes only when the other
    /// side closes the pipe. When log is true, every reply line after the first is added to the
    /// status text, since the first line carries the status word such as "ok".
    /// </summary>
    async Task<string> SendRequest(string request, int timeout = 15000, bool log = true)
    {
        var pipeClient = new NamedPipeClientStream(".", "JumpAgentPipe", PipeDirection.InOut, PipeOptions.WriteThrough);
        try
        {
            // Waits up to timeout milliseconds for the pipe server; if it does not connect in time
            // the exception escapes to the caller.
            await pipeClient.ConnectAsync(timeout);

            var sw = new StreamWriter(pipeClient);

            Console.WriteLine("Send Request to jump: " + request);
            await sw.WriteAsync(request);
            await sw.FlushAsync();

            var sr = new StreamReader(pipeClient);
            var answer = await sr.ReadToEndAsync();
            Console.WriteLine("Received Request from jump: " + answer);

            if (log)
            {
                var lines = answer.Split('\n');
                for (int i = 1; i < lines.Length; i++)
                {
                    Log(lines[i]);
                }
            }

            return answer;
        }
        finally
        {
            if (pipeClient != null) await pipeClient.DisposeAsync();
        }
    }

    #endregion

    #region Controller

    string UiVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

    /// <summary>
    /// Null when the file is absent, otherwise its major.minor.build file version, the form
    /// Version.Parse expects in DownloadNewVersion.
    /// </summary>
    public string JumpVersion
    {
        get
        {
            if (!File.Exists(_jumpFilePath))
                return null;

            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(_jumpFilePath);
            return $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}";
        }
    }

    private void run()
    {
        Log("Loading...");

        var startInfo = new ProcessStartInfo();
        startInfo.FileName = _jumpFilePath;
        // Passes the UI version and the client id as command-line arguments.
        startInfo.Arguments = "/ui Toosheh_" + UiVersion + " /cid " + _googleClientId;
        startInfo.CreateNoWindow = true;
        startInfo.UseShellExecute = true;
        if (OperatingSystem.IsWindows()) startInfo.Verb = "runas"; // elevation is Windows-only; elsewhere Process.Start refuses a verb

        using var process = new Process();
        process.StartInfo = startInfo;
        if (!process.Start())
            throw new Exception("Could not run jump!");

        // Polls up to 50 times at 100 ms, about 5 seconds, for isRunning to see the agent's mutex
        // before giving up with an exception.
        for (int i = 0; i < 50; i++)
        {
            if (isRunning)
                break;
            Thread.Sleep(100);
        }
        if (!isRunning)
            throw new Exception("It looks something wrong in jump start up!");
    }

    /// <summary>
    /// Returns the accumulated status text. Download and launch failures are caught and reported
    /// with a "Failed!" prefix, but a failure of the "start" request itself is outside that try and
    /// propagates from Wait as an AggregateException.
    /// </summary>
    public string start()
    {
        statusMessage = "";

        try
        {
            // Download and launch happen only when the agent is not running; an already running
            // agent just receives "start".
            if (!isRunning)
            {
                DownloadNewVersion().Wait();
                run();
            }
        }
        catch (Exception ex)
        {
            Log("Failed! " + ex.Message);
            return statusMessage;
        }

        Log("Starting...");
        SendRequest("start").Wait();

        return statusMessage;
    }

    async Task DownloadNewVersion()
    {
        try
        {
            Log("Checking for update...");
            isDownloading = true;

            // Fetches online version info only if it has not been fetched yet; no jump version in
            // it means no update.
            if (LiApp.Current.OnlineVersion == null)
                await LiApp.Current.checkNewVersionOnline();

            if (string.IsNullOrEmpty(LiApp.Current.OnlineVersion?.jump_latestVersion))
                return;

            var newVersion = Version.Parse(LiApp.Current.OnlineVersion.jump_latestVersion);
            // A missing file counts as 1.0.0, so any published version above that triggers a
            // download, e.g. online 2.1.0 against a file at 2.0.5 gives CompareTo above 0.
            var currentVersion = JumpVersion != null ? Version.Parse(JumpVersion) : Version.Parse("1.0.0");

            // Equal or older online versions are skipped.
            if (newVersion.CompareTo(currentVersion) <= 0)
                return;

            Log("Downloading version: " + newVersion.ToString(3) + "\nPlease wait...");
            using (var httpClient = new HttpClient())
            {
                var zipFile = Path.GetTempFileName();
                try
                {
                    using (var zipStream = await httpClient.GetStreamAsync(LiApp.Current.OnlineVersion.jump_referUrl))
                    using (var fs = File.Create(zipFile))
                        await zipStream.CopyToAsync(fs);

                    // Extracts into the executable's own folder with overwrite enabled, replacing
                    // the existing files in place.
                    ZipFile.ExtractToDirectory(zipFile, Path.GetDirectoryName(_jumpFilePath), true);
                }
                finally
                {
                    // The temporary zip is deleted whether the download or extraction succeeds or
                    // throws.
                    File.Delete(zipFile);
                }
            }
        }
        finally
        {
            // Cleared in finally so isRunning and isStarted stop reporting a download even when an
            // update step throws.
            isDownloading = false;
        }
    }

    public string stop()
    {
        // Returns null without contacting the agent when isStarted reports it off.
        if (!isStarted)
            return null;

        Log("Stopping...");
        SendRequest("stop").Wait();

        return statusMessage;
    }

    public bool isRunning
    {
        get
        {
            // A download in progress counts as running, which keeps start from launching a second
            // time and makes isStarted report true.
            if (isDownloading)
                return true;
            
            // The agent is seen as running while its named mutex exists; the handle is disposed
            // immediately because only its existence matters.
            if (Mutex.TryOpenExisting("JumpAgentMutex", out var mutex)) {
                _isExecuted = true;
                mutex.Dispose();
                return true;
            }

            // Logs "Stopped." once on the transition from seen to gone; _isExecuted is cleared so
            // later calls stay quiet.
            if (_isExecuted) {
                _isExecuted = false;
                Log("Stopped.");
            }
                
            return false;
        }
    }

    /// <summary>
    /// True only when the agent answers the state request with "ok" on the first line and "on" on
    /// the second, or while downloading.
    /// </summary>
    public bool isStarted
    {
        get
        {
            try {
                if (!isRunning)
                    return false;

                if (isDownloading)
                    return true;

                // Uses a 2-second timeout and no logging, since this property can be polled.
                var answer = SendRequest("state", 2000, false).Result.Split('\n');
                return (answer[0] == "ok" && answer[1] == "on");
            } catch {
                return true;
            }
        }
    } 

    #endregion
}
