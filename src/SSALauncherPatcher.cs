/*
 * Installs or checks a launcher, then starts it. A BackgroundWorker loop runs a state machine: get
 * a hash-list URL, download hash.json, get an archive URL, download and unzip the archive into the
 * Launcher folder, check each file's MD5 against hash.json, delete the temporary files and start
 * the launcher. The worker loop, the download callbacks and the Retry button all write the shared
 * `state` field. A 32 ms UI timer reads it, along with the progress counters, to update the labels
 * and progress bar. With --patch, the existing files are checked first, and the archive is
 * downloaded only after a hash mismatch.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Reflection;
using System.Diagnostics;
using System.Threading;

namespace SSALauncherPatcher
{
    public partial class SSALauncherPatcher : Form
    {
        /// <summary>
        /// Serialized as the POST body, giving {"data":{"env":"prod"}}; System.Text.Json keeps
        /// these lowercase property names exactly as written.
        /// </summary>
        [Serializable]
        public struct FetchLauncherDownloadUrlRequestDataWrapper
        {
            public FetchLauncherDownloadUrlRequestData data { get; set; }
        };

        [Serializable]
        public struct FetchLauncherDownloadUrlRequestData
        {
            public string env { get; set; }
        };

        /// <summary>
        /// Reads a {"url": ...} response; default deserialization matches names case-sensitively,
        /// so a differently cased key leaves url null.
        /// </summary>
        [Serializable]
        public struct FetchLauncherDownloadUrlOut
        {
            public string url { get; set; }
        };

        /// <summary>
        /// Same body shape as the archive request, but posted to fetchHashUrl.
        /// </summary>
        [Serializable]
        public struct FetchLauncherHashDownloadUrlRequestDataWrapper
        {
            public FetchLauncherHashDownloadUrlRequestData data { get; set; }
        };

        [Serializable]
        public struct FetchLauncherHashDownloadUrlRequestData
        {
            public string env { get; set; }
        };

        [Serializable]
        public struct FetchLauncherHashDownloadUrlOut
        {
            public string url { get; set; }
        };

        /// <summary>
        /// Shape of hash.json on disk, {"hashes":[{"path":...,"hash":...}]}, read back in
        /// VerifyLauncherFiles.
        /// </summary>
        [Serializable]
        public struct FetchHashResponseBodyData
        {
            public Hash[] hashes { get; set; }
        };

        [Serializable]
        public struct Hash
        {
            /// <summary>
            /// Path relative to the Launcher folder; it is appended after "/Launcher/" without
            /// normalization.
            /// </summary>
            public string path { get; set; }
            /// <summary>
            /// Expected MD5 digest as lowercase hex with no separators, compared by exact string
            /// equality.
            /// </summary>
            public string hash { get; set; }
        };

        /// <summary>
        /// Passed to the started launcher as "-env X -X"; the request bodies always send "prod"
        /// whatever this holds.
        /// </summary>
        string env = "prod";
        /// <summary>
        /// Folder one level above the executable's own folder; Launcher, Client, the zip and
        /// hash.json all live under it.
        /// </summary>
        string exeParentPath;
        /// <summary>
        /// True when --patch is present; VerifyLauncherFiles clears it after the first mismatch, so
        /// a second mismatch ends in Error.
        /// </summary>
        bool patch;

        /// <summary>
        /// Default POST endpoints; --fetchHashUrl and --fetchDownloadUrl replace them.
        /// </summary>
        string fetchHashUrl = "https://rest.prod.eu-central-1.launcher-api.example/fetch/patcher/launcher-hash-download-url";
        string fetchDownloadUrl = "https://rest.prod.eu-central-1.launcher-api.example/fetch/patcher/launcher-download-url";

        /// <summary>
        /// Shown by the UI in the Error state, usually as "&lt;state&gt; : &lt;exception type&gt;".
        /// </summary>
        string errorString;

        /// <summary>
        /// Written by the download progress callbacks and read by UiTick on the UI thread; the hash
        /// and archive downloads share these fields.
        /// </summary>
        int downloadProgress;
        int bytesReceived;
        int totalBytesToReceive;
        int filesVerified;
        int filesToVerify;
        /// <summary>
        /// Percentage from 0 to 100, matching the progress bar Maximum.
        /// </summary>
        int verificationProgress;

        /// <summary>
        /// Empty means ask the server; a non-empty value, from an argument or an earlier fetch,
        /// skips the POST on later passes too.
        /// </summary>
        string launcherDownloadUrl = "";
        string launcherHashDownloadUrl = "";

        /// <summary>
        /// Declaration order does not drive transitions; each step method sets the next state
        /// explicitly.
        /// </summary>
        enum State
        {
            Idle = 0,
            FetchingLauncherHashDownloadUrl,
            DownloadingHash,
            FetchingLauncherDownloadUrl,
            DownloadingLauncherFiles,
            RemoveOldLauncherFiles,
            ExtractingLauncherFiles,
            RemoveCompressedLauncherFiles,
            Verifying,
            RemoveLauncherHashFiles,
            StartLauncherExecutable,
            Error,
            Done
        };

        /// <summary>
        /// Shared by the worker thread, the download callbacks, the UI timer and the Retry button;
        /// Idle starts a full run.
        /// </summary>
        State state = State.Idle;

        public SSALauncherPatcher()
        {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle; // Fixed size of form
            StartPosition = FormStartPosition.CenterScreen; // Center of screen
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); // Icon of executable on form

            InitializeComponent();
            
            // Must come after InitializeComponent, which creates progressBar.
            InitializeProgressBar();

            System.Windows.Forms.Application.EnableVisualStyles();

            button1.Text = "Retry?";
            button1.Visible = false;

            // URL overrides are read here; an empty default keeps the server lookup enabled.
            ParseArg("--launcherDownloadUrl", out launcherDownloadUrl, launcherDownloadUrl);
            ParseArg("--launcherHashDownloadUrl", out launcherHashDownloadUrl, launcherHashDownloadUrl);
            ParseArg("--fetchHashUrl", out fetchHashUrl, fetchHashUrl);
            ParseArg("--fetchDownloadUrl", out fetchDownloadUrl, fetchDownloadUrl);

            // For example, C:\Game\Patcher\patcher.exe gives C:\Game.
            exeParentPath = Directory.GetParent(System.Windows.Forms.Application.ExecutablePath).Parent.FullName;
            // Makes relative paths resolve against exeParentPath as well.
            Directory.SetCurrentDirectory(exeParentPath);

            ParseArgExists("--patch", out patch);

            ParseArg("--env", out env, env);

            // The worker starts before the timer exists, so the first frames can show a state that
            // has already advanced past Idle.
            backgroundWorker.RunWorkerAsync();

            var uiTimer = new System.Windows.Forms.Timer();
            // About 30 UI refreshes per second.
            uiTimer.Interval = 32;
            uiTimer.Tick += new System.EventHandler(this.UiTick);
            uiTimer.Start();
        }

        void InitializeProgressBar()
        {
            progressBar.Maximum = 100;
            progressBar.Step = 1;
            progressBar.Value = 0;
        }

        /// <summary>
        /// Scans every argument, including the program path at index 0, and falls back to
        /// defaultValue when the key is absent.
        /// </summary>
        void ParseArg(string key, out string value, string defaultValue = "")
        {
            string[] args = Environment.GetCommandLineArgs();
            value = defaultValue;

            for (int i = 0; i < args.Length; ++i)
            {
                // Later matches overwrite earlier ones, so "--env a --env b" yields "b"; a key
                // given as the last argument has no value and is ignored.
                if (args[i] == key && args.Length > i + 1)
                {
                    value = args[i + 1];
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against any argument; "--Patch" does not count.
        /// </summary>
        void ParseArgExists(string key, out bool exists)
        {
            string[] args = Environment.GetCommandLineArgs();
            exists = false;

            for (int i = 0; i < args.Length; ++i)
            {
                exists |= args[i] == key;
            }
        }

        /// <summary>
        /// Runs on the UI thread, so it can touch the controls; it only reads the fields that the
        /// worker writes.
        /// </summary>
        void UiTick(object sender, EventArgs e)
        {
            Text = "SSA Launcher Patcher";

            switch (state)
            {
                case (State.Idle):
                    {
                        label1.Text = "Idle";
                        label2.Text = "";
                        button1.Visible = false;
                    }
                    break;
                case (State.FetchingLauncherDownloadUrl):
                    {
                        label1.Text = "Fetching Data";
                        label2.Text = "...";
                        // The fetch states fill the bar without changing its Style, which keeps
                        // whatever the previous state set.
                        progressBar.Value = 100;
                        button1.Visible = false;
                    }
                    break;
                case (State.FetchingLauncherHashDownloadUrl):
                    {
                        label1.Text = "Fetching Data";
                        label2.Text = "...";
                        progressBar.Value = 100;
                        button1.Visible = false;
                    }
                    break;
                case (State.DownloadingLauncherFiles):
                    {
                        // Uses decimal megabytes: 2,500,000 bytes shows as "2.5MB".
                        double mbRecieved = ((double)bytesReceived / 1000000);
                        double mbTotal = ((double)totalBytesToReceive / 1000000);

                        label1.Text = "Downloading Launcher Files";
                        label2.Text = mbRecieved + "MB / " + mbTotal + "MB";
                        progressBar.Value = downloadProgress;
                        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
                        button1.Visible = false;
                    }
                    break;
                case (State.DownloadingHash):
                    {
                        double mbRecieved = ((double)bytesReceived / 1000000);
                        double mbTotal = ((double)totalBytesToReceive / 1000000);

                        label1.Text = "Downloading Hash";
                        label2.Text = mbRecieved + "MB / " + mbTotal + "MB";
                        progressBar.Value = downloadProgress;
                        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
                        button1.Visible = false;
                    }
                    break;
                case (State.RemoveOldLauncherFiles):
                    {
                        label1.Text = "Removing Old Launcher Files";
                        label2.Text = "";
                        // Marquee is used for steps that report no progress counts.
                        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                        button1.Visible = false;
                    }
                    break;
                case (State.ExtractingLauncherFiles):
                    {
                        label1.Text = "Extracting Launcher Files";
                        label2.Text = "";
                        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                        button1.Visible = false;
                    }
                    break;
                case (State.Verifying):
                    {
                        label1.Text = "Verifying Files";
                        label2.Text = filesVerified + " files verified of " + filesToVerify + " files";
                        // verificationProgress is computed in VerifyLauncherFiles as a 0–100
                        // percentage.
                        progressBar.Value = verificationProgress;
                        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
                        button1.Visible = false;
                    }
                    break;
                case (State.RemoveCompressedLauncherFiles):
                    {
                        label1.Text = "Removing Compressed Launcher Files";
                        label2.Text = "";
                        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                        button1.Visible = false;
                    }
                    break;
                case (State.RemoveLauncherHashFiles):
                    {
                        label1.Text = "Removing Hash Files";
                        label2.Text = "";
                        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                        button1.Visible = false;
                    }
                    break;
                case (State.StartLauncherExecutable):
                    {
                        label1.Text = "Done";
                        label2.Text = "Starting Launcher Executable Process";
                        progressBar.Value = 100;
                        button1.Visible = false;
                    }
                    break;
                case (State.Error):
                    {
                        label1.Text = "Error";
                        label2.Text = errorString;
                        // Retry is shown only here; clicking it returns the state to Idle.
                        button1.Visible = true;
                    }
                    break;
                case (State.Done):
                    {
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread. It first decides whether to hand off to an already
        /// installed launcher, then loops through the state machine until Done ends the process.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string exeToStart = exeParentPath + "/Launcher/SteelSwarmApocalypse_launcher.exe";

            // Without an installed launcher, any --env value is replaced by "prod".
            if (!File.Exists(exeToStart))
            {
                env = "prod";
            }

            if (File.Exists(exeToStart))
            {
                if(!patch)
                {
                    // Each original argument is wrapped in quotes, including the program path. For
                    // example, [patcher.exe, --env, dev] becomes "patcher.exe" "--env" "dev" -env
                    // dev -dev -popupwindow -patch.
                    string args = "\"" + string.Join("\" \"", Environment.GetCommandLineArgs()) + "\"";
                    args = args + " -env " + env + " -" + env + " -popupwindow -patch";
                    Process.Start(exeToStart, args);

                    // In non-patch mode, an installed launcher means this process only forwards to
                    // it and ends.
                    Environment.Exit(0);
                }
            }

            // Re-checks state on every iteration with no delay; step methods change it
            // synchronously, and download callbacks change it later.
            while (true)
            {
                switch (state)
                {
                    case (State.Idle):
                        {
                            state = State.FetchingLauncherHashDownloadUrl;
                        }
                        break;
                    case (State.FetchingLauncherHashDownloadUrl):
                        {
                            FetchLauncherHashDownloadUrl();
                        }
                        break;
                    // Waiting state: the hash download's completion callback or its catch block
                    // moves it on.
                    case (State.DownloadingHash):
                        {
                        }
                        break;
                    case (State.FetchingLauncherDownloadUrl):
                        {
                            FetchLauncherDownloadUrl();
                        }
                        break;
                    // Waiting state for the archive download, advanced by its callback or its
                    // catch block.
                    case (State.DownloadingLauncherFiles):
                        {
                        }
                        break;
                    case (State.RemoveOldLauncherFiles):
                        {
                            RemoveOldLauncherFiles();
                        }
                        break;
                    case (State.ExtractingLauncherFiles):
                        {
                            ExtractLauncherFiles();
                        }
                        break;
                    case (State.Verifying):
                        {
                            VerifyLauncherFiles();
                        }
                        break;
                    case (State.RemoveCompressedLauncherFiles):
                        {
                            RemoveCompressedLauncherFiles();
                        }
                        break;
                    case (State.RemoveLauncherHashFiles):
                        {
                            RemoveLauncherHashFiles();
                        }
                        break;
                    case (State.StartLauncherExecutable):
                        {
                            StartLauncherExecutable();
                        }
                        break;
                    case (State.Error):
                        {
                        }
                        break;
                    case (State.Done):
                        {
                            // Ends the whole process, including the form, once the launcher has
                            // been started.
                            Environment.Exit(0);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// The caller does not await this method, so it returns at the first await and the loop
        /// waits in DownloadingLauncherFiles.
        /// </summary>
        async Task DownloadLauncherFiles()
        {
            try
            {
                // A stale archive from an earlier run is removed before downloading to the same
                // path.
                if (File.Exists(exeParentPath + "/SteelSwarmLauncher.zip"))
                {
                    File.Delete(exeParentPath + "/SteelSwarmLauncher.zip");
                }

                using (WebClient wc = new WebClient())
                {
                    wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadLauncherFilesProgressChangedCallback);
                    wc.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadLauncherFilesCompletedCallback);
                    // A failed or cancelled download makes the awaited task throw, and the catch
                    // below turns that into Error.
                    await wc.DownloadFileTaskAsync(launcherDownloadUrl, exeParentPath + "/SteelSwarmLauncher.zip");
                }
            }
            catch (System.Exception e)
            {
                // For example, "DownloadingLauncherFiles : System.Net.WebException".
                errorString = "" + state.ToString() + " : " + e.GetType().ToString();
                state = State.Error;
            }
        }

        /// <summary>
        /// Same pattern as DownloadLauncherFiles, but it writes hash.json; its completion callback
        /// chooses the next step.
        /// </summary>
        async Task DownloadLauncherHashFiles()
        {
            try
            {
                if (File.Exists(exeParentPath + "/hash.json"))
                {
                    File.Delete(exeParentPath + "/hash.json");
                }

                using (WebClient wc = new WebClient())
                {
                    wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadLauncherHashFilesProgressChangedCallback);
                    wc.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadLauncherHashFilesCompletedCallback);
                    await wc.DownloadFileTaskAsync(launcherHashDownloadUrl, exeParentPath + "/hash.json");
                }
            }
            catch (System.Exception e)
            {
                errorString = "" + state.ToString() + " : " + e.GetType().ToString();
                state = State.Error;
            }
        }

        void DownloadLauncherFilesProgressChangedCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            // The longs are cast to int, so sizes above int.MaxValue (about 2.1 GB) do not fit.
            bytesReceived = (int)e.BytesReceived;
            totalBytesToReceive = (int)e.TotalBytesToReceive;
            downloadProgress = e.ProgressPercentage;
        }

        void DownloadLauncherFilesCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            // Failures are left to the catch around the awaited download, so this callback only
            // advances on success.
            if (e.Error != null || e.Cancelled)
            {
                return;
            }

            // The next step clears the Launcher folder before unzipping.
            state = State.RemoveOldLauncherFiles;
        }

        void DownloadLauncherHashFilesProgressChangedCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            bytesReceived = (int)e.BytesReceived;
            totalBytesToReceive = (int)e.TotalBytesToReceive;
            downloadProgress = e.ProgressPercentage;
        }

        void DownloadLauncherHashFilesCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                return;
            }

            // Patch mode checks the installed files first; otherwise it goes straight to fetching
            // the archive URL.
            if(patch)
            {
                state = State.Verifying;
            }
            else
            {
                state = State.FetchingLauncherDownloadUrl;
            }
        }

        /// <summary>
        /// Empties the Launcher folder but keeps the folder itself, because ExtractToDirectory
        /// without overwrite fails on files that already exist.
        /// </summary>
        void RemoveOldLauncherFiles()
        {
            try
            {
                // With no Launcher folder there is nothing to clear; extraction creates it.
                if (!Directory.Exists(exeParentPath + "/Launcher"))
                {
                    state = State.ExtractingLauncherFiles;
                    return;
                }

                string[] files = Directory.GetFiles(exeParentPath + "/Launcher");
                foreach (string file in files)
                {
                    File.Delete(file);
                }

                string[] directories = Directory.GetDirectories(exeParentPath + "/Launcher");
                foreach (string directory in directories)
                {
                    Directory.Delete(directory, true);
                }

                state = State.ExtractingLauncherFiles;
            }
            catch (System.Exception e)
            {
                errorString = "" + state.ToString() + " : " + e.GetType().ToString();
                state = State.Error;
            }
        }

        /// <summary>
        /// Empties the Client folder. It is called only after a patch-mode mismatch, and it changes
        /// state only on failure.
        /// </summary>
        void RemoveOldClientFiles()
        {
            try
            {
                if (!Directory.Exists(exeParentPath + "/Client"))
                {
                    return;
                }

                string[] files = Directory.GetFiles(exeParentPath + "/Client");
                foreach (string file in files)
                {
                    File.Delete(file);
                }

                string[] directories = Directory.GetDirectories(exeParentPath + "/Client");
                foreach (string directory in directories)
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (System.Exception e)
            {
                errorString = "" + state.ToString() + " : " + e.GetType().ToString();
                state = State.Error;
            }
        }

        void ExtractLauncherFiles()
        {
            try
            {
                // Extracts into Launcher under exeParentPath; the path must be empty of the
                // archive's entries, which RemoveOldLauncherFiles ensures.
                ZipFile.ExtractToDirectory(exeParentPath + "/SteelSwarmLauncher.zip", exeParentPath + "/Launcher");
                state = State.Verifying;
            }
            catch (System.Exception)
            {
                // Fixed text, without the exception type, unlike the other steps.
                errorString = "ExtractLauncherFiles error";
                state = State.Error;
            }
        }

        /// <summary>
        /// Gets the archive URL if needed, then starts the download while setting
        /// DownloadingLauncherFiles first, so the loop waits instead of calling this again.
        /// </summary>
        void FetchLauncherDownloadUrl()
        {
            // A URL from --launcherDownloadUrl or an earlier pass skips the POST.
            if(launcherDownloadUrl != "")
            {
                state = State.DownloadingLauncherFiles;
                DownloadLauncherFiles();
            }
            else
            {
                try
                {
                    // The request always asks for "prod", whatever the env field holds.
                    var requestData = new FetchLauncherDownloadUrlRequestData
                    {
                        env = "prod"
                    };

                    StringContent stringContent = new StringContent(JsonSerializer.Serialize(new FetchLauncherDownloadUrlRequestDataWrapper { data = requestData })
                                , Encoding.UTF8, "application/json");

                    using (var httpClient = new HttpClient())
                    {
                        // Blocking on .Result is done on the worker thread, not the UI thread.
                        var response = httpClient.PostAsync(fetchDownloadUrl, stringContent).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            var responseData = JsonSerializer.Deserialize<FetchLauncherDownloadUrlOut>(response.Content.ReadAsStringAsync().Result);
                            // Stored in the field, so a Retry reaches the download again without a
                            // new POST.
                            launcherDownloadUrl = responseData.url;
                            state = State.DownloadingLauncherFiles;
                            DownloadLauncherFiles();
                        }
                        else
                        {
                            // A non-success status sets Error without updating errorString, so the
                            // label shows whatever errorString last held.
                            state = State.Error;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    errorString = state.ToString() + " : " + e.GetType().ToString();
                    state = State.Error;
                }
            }
        }

        /// <summary>
        /// Same flow as FetchLauncherDownloadUrl, but for the hash list, with fetchHashUrl and
        /// DownloadLauncherHashFiles.
        /// </summary>
        void FetchLauncherHashDownloadUrl()
        {
            if(launcherHashDownloadUrl != "")
            {
                state = State.DownloadingHash;
                DownloadLauncherHashFiles();
            }
            else
            {
                try
                {
                    var requestData = new FetchLauncherHashDownloadUrlRequestData
                    {
                        env = "prod"
                    };

                    StringContent stringContent = new StringContent(JsonSerializer.Serialize(new FetchLauncherHashDownloadUrlRequestDataWrapper { data = requestData })
                                , Encoding.UTF8, "application/json");

                    using (var httpClient = new HttpClient())
                    {
                        var response = httpClient.PostAsync(fetchHashUrl, stringContent).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            var responseData = JsonSerializer.Deserialize<FetchLauncherHashDownloadUrlOut>(response.Content.ReadAsStringAsync().Result);
                            launcherHashDownloadUrl = responseData.url;
                            state = State.DownloadingHash;
                            DownloadLauncherHashFiles();
                        }
                        else
                        {
                            state = State.Error;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    errorString = state.ToString() + " : " + e.GetType().ToString();
                    state = State.Error;
                }
            }
        }

        /// <summary>
        /// Reads hash.json and hashes each listed file in order; it goes to Verifying's next step
        /// only if every file matches.
        /// </summary>
        void VerifyLauncherFiles()
        {
            try
            {
                using (StreamReader sr = new StreamReader(exeParentPath + "/hash.json"))
                {
                    string txt = sr.ReadToEnd();
                    FetchHashResponseBodyData responseData = JsonSerializer.Deserialize<FetchHashResponseBodyData>(txt);

                    // A missing "hashes" key leaves this null and throws into the catch; an empty
                    // array verifies nothing and advances.
                    filesToVerify = responseData.hashes.Length;
                    filesVerified = 0;

                    for (int i = 0; i < responseData.hashes.Length; ++i)
                    {
                        string path = exeParentPath + "/Launcher/" + responseData.hashes[i].path;
                        string hash = responseData.hashes[i].hash;
                        // A new MD5 instance is created per file and disposed after it.
                        using (var md5 = MD5.Create())
                        {
                            using (var stream = File.OpenRead(path))
                            {
                                var computedHash = md5.ComputeHash(stream);
                                // BitConverter yields "AB-01-..."; removing dashes and lowercasing
                                // gives "ab01..." to match the stored form.
                                if (hash != BitConverter.ToString(computedHash).Replace("-", "").ToLowerInvariant())
                                {
                                    // In patch mode, the first mismatch switches to a full
                                    // download and turns patch mode off.
                                    if(patch)
                                    {
                                        state = State.FetchingLauncherDownloadUrl;
                                        patch = false;
                                        // State is set before this call, so an Error raised inside
                                        // RemoveOldClientFiles takes precedence.
                                        RemoveOldClientFiles();
                                        return;
                                    }

                                    state = State.Error;
                                    // The index is zero-based, so the first file reports "Could
                                    // not verify 0".
                                    errorString = "Could not verify "+i;
                                    return;
                                }
                                else
                                {
                                    filesVerified += 1;
                                    // For example, 3 of 4 files gives (int)(0.75 * 100) = 75.
                                    verificationProgress = (int)((float)filesVerified / filesToVerify * 100);
                                }
                            }
                        }
                    }

                    // Reached in both modes; in patch mode the zip may not exist, and File.Delete
                    // does not throw for a missing file.
                    state = State.RemoveCompressedLauncherFiles;
                }
            }
            catch (System.Exception e)
            {
                // A listed file that cannot be opened also lands here, even in patch mode, rather
                // than starting a download.
                errorString = state.ToString() + " : " + e.GetType().ToString();
                state = State.Error;
            }
        }

        void RemoveCompressedLauncherFiles()
        {
            try
            {
                // Runs before hash.json removal and the launcher start.
                File.Delete(exeParentPath + "/SteelSwarmLauncher.zip");
                state = State.RemoveLauncherHashFiles;
            }
            catch (System.Exception e)
            {
                errorString = "" + state.ToString() + " : " + e.GetType().ToString();
                state = State.Error;
            }
        }

        void RemoveLauncherHashFiles()
        {
            try
            {
                // Removes the downloaded hash list once verification has passed.
                File.Delete(exeParentPath + "/hash.json");
                state = State.StartLauncherExecutable;
            }
            catch (System.Exception e)
            {
                errorString = "" + state.ToString() + " : " + e.GetType().ToString();
                state = State.Error;
            }
        }

        void StartLauncherExecutable()
        {
            try
            {
                // Same forwarded arguments as the hand-off in backgroundWorker_DoWork, but without
                // -patch.
                string args = "\"" + string.Join("\" \"", Environment.GetCommandLineArgs()) + "\"";
                args = args + " -env " + env + " -" + env + " -popupwindow";
                Process.Start(exeParentPath + "/Launcher/SteelSwarmApocalypse_launcher.exe", args);
                // Done makes the worker loop exit the process.
                state = State.Done;
            }
            catch (System.Exception e)
            {
                errorString = "" + state.ToString() + " : " + e.GetType().ToString();
                state = State.Error;
            }
        }

        /// <summary>
        /// Restarts the sequence from the hash-list fetch. URL fields filled earlier and a patch
        /// flag cleared during verification keep their values.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            state = State.Idle;
        }
    }
}
