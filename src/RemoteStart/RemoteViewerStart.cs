/*
 * Starts the viewer from a fixed folder under the user's local application data, and downloads it
 * first if it is missing or too small. Main checks the file and either launches it at once or
 * shows ProgressForm modally. The form's Shown handler runs Work on a background thread: Work asks
 * the API for a download address and SHA-256, streams the file to a per-process .part file,
 * verifies it and moves it into place. Work reports only through SetStatus and Finish, which run
 * on the UI thread; Finish sets Ok and closes the form, and Main reads Ok after Application.Run
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// RemoteViewerStart.exe -- 사용자가 받는 실행 파일.
// 로직: 로컬 AppData에 실제 프로그램(RemoteViewer.exe)이
// 있으면 즉시 실행, 없으면 서버에서 내려받은 뒤 실행한다.
namespace RemoteStart
{
    internal static class StartMain
    {
        internal const string ApiUrl = "https://remote-support.example/Remote/API.php";
        internal const string AppType = "Viewer";
        /// <summary>
        /// The file name is joined onto the install folder both for the existence check in Main and
        /// as the final target of the download.
        /// </summary>
        internal const string ExeName = "RemoteViewer.exe";

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RemoteSupport\\App");
            string exe = Path.Combine(dir, ExeName);

            // A file of 50000 bytes or less counts as absent and is downloaded again; Work uses
            // the same limit, so a file it accepts is launched directly on the next start.
            if (File.Exists(exe) && new FileInfo(exe).Length > 50000)
            {
                Launch(exe, args);   // 로컬에 있음 -> 즉시 실행
                return;
            }

            using (ProgressForm f = new ProgressForm(dir, exe))
            {
                // Run blocks until Finish closes the form, so Ok has its final value when the next
                // line reads it.
                Application.Run(f);
                if (f.Ok) Launch(exe, args);
            }
        }

        private static void Launch(string exe, string[] args)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                // UseShellExecute is false so the exe is started directly as a process, with the
                // folder below as its working directory.
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                StringBuilder sb = new StringBuilder();
                // Every argument is quoted, even without spaces. For example, C:\dir\ becomes
                // "C:\dir\\", and a\"b becomes "a\\\"b", so the receiving program splits them back
                // into the same strings.
                foreach (string a in args)
                {
                    if (sb.Length > 0) { sb.Append(' '); }
                    // 따옴표 앞과 끝의 역슬래시는 두 배로 적어 닫는 따옴표를 가리지 않게 한다.
                    string q = Regex.Replace(Regex.Replace(a, @"(\\*)""", "$1$1\\\""), @"(\\+)\z", "$1$1");
                    sb.Append('"').Append(q).Append('"');
                }
                psi.Arguments = sb.ToString();
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("프로그램을 실행하지 못했습니다.\n\n" + ex.Message,
                    "원격지원", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    internal class ProgressForm : Form
    {
        private readonly string _dir;
        private readonly string _exe;
        private readonly Label _lbl;
        private readonly ProgressBar _bar;
        public bool Ok;

        public ProgressForm(string dir, string exe)
        {
            _dir = dir;
            _exe = exe;
            Text = "원격지원";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(360, 90);
            Font = new System.Drawing.Font("맑은 고딕", 9F);
            _lbl = new Label();
            _lbl.Text = "원격지원 프로그램을 준비하는 중...";
            _lbl.Location = new System.Drawing.Point(16, 14);
            _lbl.Size = new System.Drawing.Size(328, 20);
            Controls.Add(_lbl);
            _bar = new ProgressBar();
            _bar.Location = new System.Drawing.Point(16, 44);
            _bar.Size = new System.Drawing.Size(328, 18);
            Controls.Add(_bar);
            // Work starts only once the form is shown, so the window handle exists before its
            // first BeginInvoke. The thread is a background thread, so it does not keep the
            // process alive after the form closes.
            Shown += delegate(object s, EventArgs e)
            {
                Thread t = new Thread(Work);
                t.IsBackground = true;
                t.Start();
            };
        }

        private void SetStatus(string text, int pct)
        {
            try
            {
                // Work runs off the UI thread, so control updates are queued onto the UI thread.
                // An exception from BeginInvoke, such as after the form is gone, is swallowed and
                // the update is dropped.
                BeginInvoke(new Action(delegate
                {
                    _lbl.Text = text;
                    // A negative pct changes only the label. Larger values are capped at 100, the
                    // bar's default maximum.
                    if (pct >= 0) { _bar.Value = Math.Min(100, pct); }
                }));
            }
            catch { }
        }

        private void Finish(bool ok, String error)
        {
            try
            {
                BeginInvoke(new Action(delegate
                {
                    // Ok is set before Close, on the same thread, so Main never sees the form
                    // closed with a stale Ok.
                    Ok = ok;
                    if (!ok)
                    {
                        // 실패 사유를 UI 스레드에서 띄운다.
                        MessageBox.Show(this, error, "원격지원",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    Close();
                }));
            }
            catch { }
        }

        private void Work()
        {
            // The process id in the temp name keeps two launchers running at once from writing the
            // same partial file.
            string part = _exe + "." + Process.GetCurrentProcess().Id + ".part";
            try
            {
                // TLS 1.2 강제 (구형 .NET 기본값 보정)
                try
                {
                    // This sets a process-wide flag that enables TLS 1.0 and 1.2; a failure leaves
                    // the runtime default in place.
                    ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                }
                catch { }

                SetStatus("최신 버전을 확인하는 중...", 0);

                // 1) 최신 버전 정보 조회
                string url;
                string sha;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(StartMain.ApiUrl);
                // A null Proxy makes the request skip any configured proxy and connect directly.
                req.Proxy = null;
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                // The request always reports version 0.0.0; only DownloadUrl and Sha256 are taken
                // from the reply.
                byte[] body = Encoding.UTF8.GetBytes("Action=Check_Update&Type=" + StartMain.AppType + "&Version=0.0.0");
                req.ContentLength = body.Length;
                using (Stream rs = req.GetRequestStream()) { rs.Write(body, 0, body.Length); }
                string json;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    json = sr.ReadToEnd();
                }
                Dictionary<string, object> res = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                // Both default to empty, so a reply without Result "OK" or without either field
                // fails the check below.
                url = ""; sha = "";
                if (res != null && res.ContainsKey("Result") && "OK".Equals(res["Result"] as string))
                {
                    if (res.ContainsKey("DownloadUrl") && res["DownloadUrl"] != null) { url = res["DownloadUrl"].ToString(); }
                    if (res.ContainsKey("Sha256") && res["Sha256"] != null) { sha = res["Sha256"].ToString().Trim(); }
                }
                // 예상한 서버가 보낸 내려받기 주소만 사용한다(HTTPS + 도메인 검사).
                bool urlOk = url.StartsWith("https://remote-support.example/", StringComparison.OrdinalIgnoreCase);
                // 64 is the length of a SHA-256 digest written as hex, 32 bytes at two characters
                // each.
                if (!urlOk || sha.Length != 64)
                {
                    Finish(false, "업데이트 서버에서 내려받을 정보를 받지 못했습니다.\n잠시 후 다시 시도해 주세요.");
                    return;
                }

                Directory.CreateDirectory(_dir);
                // A leftover file with the same name is removed first; FileMode.Create below would
                // also truncate it.
                if (File.Exists(part)) { File.Delete(part); }

                // 2) 다운로드
                HttpWebRequest dreq = (HttpWebRequest)WebRequest.Create(url);
                dreq.Proxy = null;
                dreq.Timeout = 30000;
                dreq.ReadWriteTimeout = 30000;
                using (HttpWebResponse dresp = (HttpWebResponse)dreq.GetResponse())
                using (Stream src = dresp.GetResponseStream())
                using (FileStream dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // ContentLength is -1 when the server sends no length; the total > 0 check
                    // then skips progress updates but still downloads.
                    long total = dresp.ContentLength;
                    long done = 0;
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        done += n;
                        if (total > 0)
                        {
                            // The percentage uses long arithmetic. For example, 5 MB done of 20 MB
                            // gives 5242880*100/20971520 = 25.
                            SetStatus(string.Format("내려받는 중... {0:N1} / {1:N1} MB", done / 1048576.0, total / 1048576.0),
                                      (int)(done * 100 / total));
                        }
                    }
                }

                // 3) SHA-256 검증
                SetStatus("파일을 확인하는 중...", 100);
                string actual;
                using (FileStream fs = File.OpenRead(part))
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] h = sha256.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    // The digest is written as lowercase hex. The comparison ignores case, so an
                    // uppercase server value also matches.
                    foreach (byte b in h) { sb.Append(b.ToString("x2")); }
                    actual = sb.ToString();
                }
                // The size floor matches the one in Main, so a file that passes here is launched
                // without another download next time.
                if (!string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase) || new FileInfo(part).Length < 50000)
                {
                    try { File.Delete(part); } catch { }
                    Finish(false, "내려받은 파일이 서버의 파일과 다릅니다.\n잠시 후 다시 시도해 주세요.");
                    return;
                }

                // 4) 교체
                if (File.Exists(_exe)) { File.Delete(_exe); }
                File.Move(part, _exe);
                Finish(true, null);
            }
            catch (Exception ex)
            {
                // Any failure along the way, network, disk or parse, removes the partial file so
                // only a verified file ever reaches the exe name.
                try { if (File.Exists(part)) { File.Delete(part); } } catch { }
                Finish(false, "프로그램을 내려받지 못했습니다.\n인터넷 연결을 확인해 주세요.\n\n" + ex.Message);
            }
        }
    }
}
