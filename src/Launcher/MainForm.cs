/*
 * Runs the launcher's startup sequence on a background task. It fetches version data from a server
 * and hands off to a separate patcher executable when the server reports a newer launcher bundle.
 * Otherwise it downloads and extracts the client archive when the locally recorded app bundle is
 * older, then writes the version file and starts the game executable. Download and extraction both
 * drive one gauge and percentage label through Progress, which also refreshes the timestamp that
 * MonitorTimeout polls. The downloading flag and lastProgressTime are shared between the main task
 * and the monitor loop.
 */
using Boomlagoon.JSON;
using Main.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Globalization;

namespace Launcher
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Server response parsed in CheckLauncer; later read for its error code, the client bundle
        /// number, the CDN URI, and the JSON written back as the local version file.
        /// </summary>
        private VersionData _versionData;
        /// <summary>
        /// True while the monitor loop should keep polling; set before the server check starts and
        /// cleared just before the game is launched.
        /// </summary>
        private bool downloading = false;
        /// <summary>
        /// Seconds without positive progress after which the monitor warns the user.
        /// </summary>
        private int timeoutSec = 120;
        /// <summary>
        /// Refreshed on every positive progress report; the monitor compares it with the current
        /// time every 2 seconds.
        /// </summary>
        private DateTime lastProgressTime = DateTime.Now;

        public MainForm()
        {
            // Logs the start time and base directory before the designer-built controls are
            // created.
            Loger.Log(string.Format("Launcher Start : {0:yyyy-MM-dd hh:mm:ss}", DateTime.Now), true);

            Loger.Log(AppDomain.CurrentDomain.BaseDirectory);

            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Runs the whole sequence off the UI thread so the form can paint; the returned task
            // is not awaited, so Load returns at once.
            Task.Run(() => { return MainProgressTask(); });
        }

        private async Task MainProgressTask()
        {
            Loger.Log("BUMP_1");

            downloading = true;
            Loger.Log("BUMP_2");

            // Restarts the stall clock at the moment work begins rather than at form construction.
            lastProgressTime = DateTime.Now;
            Loger.Log("BUMP_3");

            // Not awaited: the monitor loop runs alongside the rest of the sequence, so a slow
            // server check can also trigger the stall warning.
            MonitorTimeout();
            Loger.Log("BUMP_4");

            bool isHasNew = await CheckLauncer();
            Loger.Log("BUMP_5");

            // CheckLauncer requests Application.Exit on a server error code but still returns
            // normally, so this return stops the sequence from going on to the download.
            if (_versionData.errCode != 0)
            {
                return;
            }

            if (isHasNew)
            {
                Loger.Log("BUMP_6");
                // The patcher process takes over and this launcher exits right after starting it.
                LauncherUpdate();

                Loger.Log("BUMP_7");
                return;
            }

            Loger.Log("BUMP_8");
            if (!await DownloadClient())
            {
                return;
            }

            Loger.Log("BUMP_9");
            // Ends the monitor loop before the handoff so no stall warning appears while the game
            // starts.
            downloading = false;
            LaunchVALTAVO();

            Loger.Log("BUMP_10");
        }

        private void OnDownloadProgress(object sender, DownloadProgressChangedEventArgs args)
        {
            // Converts a 0–100 percentage into the 0–1 rate Progress expects, e.g. 45 becomes
            // 0.45.
            float progress = args.ProgressPercentage / 100.0f;
            Progress(progress);
        }

        private void OnDownloadCompleted(object sender, AsyncCompletedEventArgs args)
        {
            // Only reacts when Error is set. It logs the error and asks, in Korean or English by
            // UI language, whether to restart; Yes restarts, and Exit runs in both cases.
            // DownloadFileWithProgressAsync calls this directly with its caught exception.
            if (args.Error != null)
            {
                Loger.Log(args.Error.ToString());

                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                string msgBody = lang == "ko"
                    ? "네트워크 문제가 발생하여 다운로드가 중지되었습니다.\n애플리케이션을 다시 시작해주세요."
                    : "Download stopped due to network issues.\nPlease try restarting the application.";

                string msgTitle = lang == "ko" ? "오류 발생" : "Download Error";

                // Show Message to Retry or Exit
                var result = MessageBox.Show(msgBody, msgTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    Application.Restart();
                }

                Application.Exit();
            }
        }

        /// <summary>
        /// Sizes the gauge to 320 pixels times the rate and shows the rate as a whole percentage,
        /// e.g. 0.5 gives a width of 160. When called from the background task, it marshals the
        /// update to the UI thread through Invoke.
        /// </summary>
        private void Progress(float rate)
        {
            // update time
            if (rate > 0.0f)
            {
                // Only positive rates count as progress; a report of 0 does not reset the stall
                // timer.
                lastProgressTime = DateTime.Now;
            }

            if (this.prgGuage.InvokeRequired)
            {
                this.prgGuage.Invoke(new MethodInvoker(delegate ()
                {                    
                    int w = (int)(320.0f * rate);
                    lbPrgress.Text = rate.ToString("P0");
                    this.prgGuage.Size = new Size(w, this.prgGuage.Height);
                }));
            }
            else
            {
                int w = (int)(320.0f * rate);
                lbPrgress.Text = rate.ToString("P0");
                this.prgGuage.Size = new Size(w, this.prgGuage.Height);
            }
        }

        /// <summary>
        /// Fetches the server version JSON and decides whether the launcher itself must be updated.
        /// It returns false when the status is not OK, when errCode is non-zero (after showing
        /// errMsg), or when no local version file exists. Otherwise it returns true only when the
        /// server launcher bundle exceeds the compiled-in Version.bundle.
        /// </summary>
        private async Task<bool> CheckLauncer()
        {
            // 신규 버전 확인
            Loger.Log("BUMP_4_1");

            var req = (HttpWebRequest)WebRequest.Create(Address.SERVER_CHECK_URI);

            Loger.Log("BUMP_4_2");

            var res = (HttpWebResponse)await req.GetResponseAsync();

            Loger.Log("BUMP_4_3");

            if (res.StatusCode != HttpStatusCode.OK)
            {
                MessageBox.Show(res.StatusCode.ToString());
                Application.Exit();
                return false;
            }

            Loger.Log(string.Format("BUMP_4_4 res.StatusCode: {0}", res.StatusCode));

            using (var reader = new StreamReader(res.GetResponseStream()))
            {
                Loger.Log("BUMP_4_5");

                string data = reader.ReadToEnd();
                Loger.Log(data);

                Loger.Log("BUMP_4_6");

                _versionData = new VersionData(JSONObject.Parse(data));

                Loger.Log(string.Format("BUMP_4_7 : {0}", _versionData.errCode));

                if (_versionData.errCode != 0)
                {
                    MessageBox.Show(_versionData.errMsg, "Notice");
                    Application.Exit();
                    return false;
                }

                Loger.Log("BUMP_4_8");

                // Without the local version file no launcher update is requested; DownloadClient
                // then skips its bundle comparison and downloads the client.
                if (!File.Exists(Address.VERSION_PATH))
                {
                    return false;
                }

                // Strict greater-than: equal bundles, e.g. 5 and 5, mean no launcher update.
                Loger.Log(string.Format("BUMP_4_9 : {0} / {1}", _versionData.launcherBundle, Version.bundle));
                // 데이터 비교
                return ((_versionData.launcherBundle > Version.bundle));
            }
        }

        private void LauncherUpdate()
        {
            Loger.Log("BUMP_6_1");

            Process.Start(Application.StartupPath + "\\bin\\patcher\\Patcher.exe");

            Loger.Log("BUMP_6_2");
            Application.Exit();
        }

        /// <summary>
        /// Returns true without downloading when the local version file records an appBundle at
        /// least the server's, e.g. local 12 against server 12. Otherwise it downloads the archive
        /// to bin\client.zip, extracts it into bin, deletes the archive and reports full progress.
        /// It returns false after a download or extraction failure has shown its message.
        /// </summary>
        private async Task<bool> DownloadClient()
        {
            Loger.Log("BUMP_8_1");
            // 클라이언트 버전 확인
            if (File.Exists(Address.VERSION_PATH))
            {
                Loger.Log("BUMP_8_2");
                JSONObject version = JSONObject.Parse(File.ReadAllText(Address.VERSION_PATH));
                Loger.Log(string.Format("BUMP_8_3 : {0}", version));

                VersionData data = new VersionData(version);
                Loger.Log(string.Format("BUMP_8_4 : {0} / {1} / {2}", data, data.appBundle, _versionData.appBundle));
                if (data.appBundle >= _versionData.appBundle)
                {
                    return true;
                }
            }

            Loger.Log("BUMP_8_5");

            string rootDir = Application.StartupPath + "\\bin";

            Loger.Log("BUMP_8_6");

            string zipPath = rootDir + "\\client.zip";
            Loger.Log("BUMP_8_7");

            if (!Directory.Exists(rootDir))
            {
                Loger.Log("BUMP_8_8");
                Directory.CreateDirectory(rootDir);
                Loger.Log("BUMP_8_9");
            }
                
            // Removes any existing archive before the new download is written to the same path.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            Loger.Log("BUMP_8_10");

            if (!await DownloadFileWithProgressAsync(new Uri(_versionData.getCdnUri()), zipPath, Progress, CancellationToken.None))
            {
                return false;
            }

            Loger.Log("BUMP_8_14");

            try
            {
                int num = 0;
                // First pass only counts entries so extraction progress can be a fraction of the
                // total. num includes directory entries while count below only counts files, so
                // the rate can stay below 1 until the final Progress(1.0f).
                using (ZipFile zip = new ZipFile(zipPath))
                {
                    Loger.Log("BUMP_8_15");
                    num = (int)zip.Count;
                    Loger.Log("BUMP_8_16");
                    zip.Close();
                    Loger.Log("BUMP_8_17");
                }
                

                Loger.Log("BUMP_8_18");
                Loger.Log("BUMP_8_19");
                using (ZipInputStream zipStream = new ZipInputStream(File.OpenRead(zipPath)))
                {
                    Loger.Log("BUMP_8_20");

                    Loger.Log("BUMP_8_21");

                    ZipEntry entry;
                    int count = 0;

                    // Loop through each file in the ZIP
                    while ((entry = zipStream.GetNextEntry()) != null)
                    {
                        // Builds the target folder from the entry's directory part, so an entry
                        // such as data/a.bin lands in bin\data.
                        string filePath = rootDir + "\\" + Path.GetDirectoryName(entry.Name);
                        string fileName = Path.GetFileName(entry.Name);

                        // Keep every entry inside the install folder
                        if (Array.IndexOf(entry.Name.Split('/', '\\'), "..") >= 0)
                        {
                            // An entry whose name contains a '..' path segment aborts extraction;
                            // the outer catch then shows an error and restarts.
                            throw new InvalidNameException("Parent traversal in entry: " + entry.Name);
                        }

                        // Create directory if it doesn't exist
                        Directory.CreateDirectory(filePath);

                        // If it's a file, save it
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            // Names ending in a slash have an empty file name and only create
                            // their folder; other entries are written below.
                            string full_path = filePath + "\\" + fileName;

                            try
                            {
                                using (FileStream fs = File.Create(full_path))
                                {
                                    // Copies the current entry in 2048-byte chunks until Read
                                    // returns 0, which marks the end of that entry.
                                    int size = 2048;
                                    byte[] data = new byte[size];
                                    while (true)
                                    {
                                        size = zipStream.Read(data, 0, data.Length);

                                        if (size > 0)
                                        {
                                            fs.Write(data, 0, size);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (IOException ex)
                            {
                                // A file that cannot be written, for example one in use, stops
                                // extraction with a restart prompt; the archive is left on disk.
                                Loger.Log("[ERROR] Cannot write file: " + full_path + " - " + ex.Message);
                                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                                string msg = lang == "ko"
                                    ? "파일을 덮어쓸 수 없습니다.\n'" + full_path + "'가 열려있을 수 있습니다.\n애플리케이션을 다시 시작할까요?"
                                    : "Cannot overwrite file:\n'" + full_path + "' might be in use.\nWould you like to restart the application?";

                                var result = MessageBox.Show(msg, "File Access Error", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                                if (result == DialogResult.Yes)
                                {
                                    Application.Restart();
                                }
                                Application.Exit();
                                return false;
                            }

                            count++;
                            // Float division, so 3 of 12 files gives 0.25 rather than integer 0.
                            var rate = (float)count / num;
                            Loger.Log(string.Format("{0} / {1}", count, num));
                            Progress(rate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including the '..' check or an archive that cannot be opened
                // or read, shows an error and restarts.
                Loger.Log("[CRITICAL] Zip extraction failed: " + ex.Message);
                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

                string msg = lang == "ko"
                    ? "압축 해제 도중 문제가 발생했습니다.\n애플리케이션을 다시 시작합니다."
                    : "An error occurred during extraction.\nThe application will now restart.";

                string title = lang == "ko" ? "에러" : "Error";
                MessageBox.Show(msg, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Restart();
                return false;
            }

            Loger.Log("BUMP_8_33");

            // The archive is removed only after extraction has completed.
            File.Delete(zipPath);

            Loger.Log("BUMP_8_34");
            // Forces the gauge to full, since file-only counting may have stopped short of 1.
            Progress(1.0f);

            Loger.Log("BUMP_8_35");
            return true;
        }

        /// <summary>
        /// Streams the response to disk in 8192-byte chunks and reports totalRead divided by
        /// Content-Length after each write, e.g. 4096 of 16384 gives 0.25. When no Content-Length
        /// is sent, totalBytes is -1, no progress is reported, and the stall timer is not
        /// refreshed.
        /// </summary>
        private async Task<bool> DownloadFileWithProgressAsync(Uri url, string filePath, Action<float> progressCallback, CancellationToken token)
        {
            try
            {
                Loger.Log("BUMP_8_10_1");
                using (var client = new HttpClient())
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is read
                    // incrementally instead of buffered whole.
                    using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        Loger.Log("BUMP_8_10_2");
                        // A non-success status throws here and goes through the same catch as
                        // network errors.
                        response.EnsureSuccessStatusCode();
                        Loger.Log("BUMP_8_10_3");
                        long totalBytes = response.Content.Headers.ContentLength ?? -1L;
                        Loger.Log("BUMP_8_10_4");
                        long totalRead = 0;
                        Loger.Log("BUMP_8_10_5");

                        byte[] buffer = new byte[8192];

                        int bytesRead;
                        Loger.Log("BUMP_8_10_6");

                        Loger.Log("BUMP_8_10_7");
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            Loger.Log("BUMP_8_10_8");
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                                totalRead += bytesRead;

                                if (totalBytes > 0)
                                {
                                    float percent = (float)totalRead / totalBytes;
                                    progressCallback?.Invoke(percent);
                                }
                            }
                            Loger.Log("BUMP_8_10_9");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Loger.Log("[ERROR] 다운로드 실패: " + e.Message);
                // Routes the failure through OnDownloadCompleted, which prompts and then exits or
                // restarts; false tells DownloadClient to stop.
                OnDownloadCompleted(this, new AsyncCompletedEventArgs(e, false, null));
                return false;
            }
            Loger.Log("BUMP_8_10_10");
            return true;
        }

        /// <summary>
        /// Polls every 2 seconds while downloading is true. After more than timeoutSec seconds
        /// without positive progress, it asks whether to restart, with No as the default. On No it
        /// resets the timer and flag and starts a fresh monitor loop before leaving this one.
        /// </summary>
        private async Task MonitorTimeout()
        {
            while (downloading)
            {
                await Task.Delay(2000);

                if ((DateTime.Now - lastProgressTime).TotalSeconds > timeoutSec)
                {
                    downloading = false;
                    Loger.Log("[Warning] Downloading long time Freezing.");

                    string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                    string msg = lang == "ko"
                        ? "다운로드가 너무 오래 멈춰 있습니다.\n네트워크 연결을 확인하거나 다시 시도해 주세요.\n\n재시작 하시겠습니까?\n[예]을 누르면 앱이 다시 실행되고, [아니오]을 누르면 계속 대기합니다."
                        : "The download has been stalled for too long.\nPlease check your network connection or try again.\n\nWould you like to restart?\nClick [Yes] to reboot the app, or [No] to keep waiting.";

                    var result = MessageBox.Show(msg,"Warning",MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                                                    
                    if (result == DialogResult.Yes)
                    {
                        Application.Restart();
                        return;
                    }

                    lastProgressTime = DateTime.Now;
                    downloading = true;
                    MonitorTimeout();
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the server version JSON to the local version file before starting
        /// bin\VALTAVO.exe, then exits.
        /// </summary>
        private void LaunchVALTAVO()
        {
            MakeVersionData();
            System.Diagnostics.Process.Start(Application.StartupPath + "\\bin\\VALTAVO.exe");
            Application.Exit();
        }

        private void MakeVersionData()
        {
            // Saves the server's JSON as received; DownloadClient reads its appBundle on the next
            // start.
            File.WriteAllText(Address.VERSION_PATH, _versionData.data.ToString());
        }
    }

    
}
