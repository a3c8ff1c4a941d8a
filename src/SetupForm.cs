/*
 * A Windows Forms installer that installs Ridge for the current user under LocalApplicationData,
 * with no administrator rights. Install is the single pipeline, run from the install button or
 * from RunQuiet. It ensures the .NET 10 desktop runtime is present, then reads a signed manifest
 * from the feed and checks its ECDSA signature. It then downloads the package and checks the
 * package's SHA-256 against that signed manifest. PlaceFiles does the file, shortcut and registry
 * work on a worker thread, and the UI controls report progress and errors in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RidgeSetup
{
    /// <summary>
    /// חלון ההתקנה. אותה פנים נכנסת של Ridge: סקלה אפורה ואקסנט אחד, עברית RTL.
    /// בלי שום תלות מעבר למה ש-Windows עצמו מביא (.NET Framework, WinForms ו-WebClient).
    /// </summary>
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// One palette shared by the form, the option panel and the cancel button, so all the greys
        /// come from these four values.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(13, 14, 17);
        private static readonly Color Panel = Color.FromArgb(22, 24, 29);
        private static readonly Color Fg = Color.FromArgb(236, 238, 242);
        private static readonly Color Dim = Color.FromArgb(154, 160, 170);

        /// <summary>
        /// Base URL of the release manifest; the package's relative file name is resolved against
        /// this same address.
        /// </summary>
        private const string Channel = "https://feed.example/latest.json";
        private const string SiteUrl = "https://home.example";
        private const string RuntimeUrl = "https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe";
        /// <summary>
        /// Public key used only by VerifySignature; its last 64 bytes become the key material that
        /// is imported.
        /// </summary>
        private const string PubKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnV14bbLS7gND8t3oym7O4vYi+/lJm/bFMQxM1qUdYK3rK5UEyuuYTKeSXgr73H9TZVl1DXDElbQKvGPdmEdwSA==";

        /// <summary>
        /// Per-user install root under LocalApplicationData\Ridge. PlaceFiles also keeps the
        /// versions folder, launcher files and uninstall script under it.
        /// </summary>
        private readonly string _dest = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ridge");

        private readonly CheckBox _auto, _menu, _claude;
        private readonly Panel _box;
        private readonly Label _status;
        private readonly ProgressBar _bar;
        private readonly Button _go, _cancel;
        /// <summary>
        /// Set only after a successful Install; the next Install call (the button now reads "סיום")
        /// just closes the form.
        /// </summary>
        private bool _done;

        public SetupForm()
        {
            Text = "התקנת Ridge";
            ClientSize = new Size(560, 430);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Ink; ForeColor = Fg;
            Font = new Font("Segoe UI", 10);
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var logo = new PictureBox { Size = new Size(64, 64), Location = new Point(28, 28), SizeMode = PictureBoxSizeMode.Zoom };
            try { logo.Image = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ridge.png")); } catch { }
            Controls.Add(logo);
            Controls.Add(new Label { Text = "Ridge", Font = new Font("Segoe UI Semibold", 22), AutoSize = true, Location = new Point(104, 26) });
            Controls.Add(new Label { Text = "מסך הבית, ווידג'טים, מיקסר, צילום והקלטה, בתוכנה אחת",
                ForeColor = Dim, AutoSize = true, Location = new Point(106, 70) });

            _box = new Panel { BackColor = Panel, Location = new Point(28, 116), Size = new Size(504, 196) };
            Controls.Add(_box);
            _auto = Check("להפעיל את Ridge כשהמחשב נדלק", 18, true);
            _menu = Check("קיצור דרך בתפריט התחל", 50, true);
            // The Claude option is checked and enabled only when a .claude folder exists in the
            // user profile; otherwise it stays unchecked and greyed out.
            var hasClaude = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"));
            _claude = Check("לחבר את Claude Code לפינה של Claude", 82, hasClaude);
            _claude.Enabled = hasClaude;

            _box.Controls.Add(new Label
            {
                ForeColor = Dim, Location = new Point(18, 122), Size = new Size(468, 64),
                Text = "יותקן אצלך בתיקייה %LOCALAPPDATA%\\Ridge, בלי הרשאות מנהל.\nאם חסר .NET 10 של Microsoft, הוא יותקן קודם, ו-Windows יבקש אישור.",
            });

            _status = new Label { Location = new Point(28, 326), Size = new Size(504, 22), ForeColor = Dim };
            Controls.Add(_status);
            _bar = new ProgressBar { Location = new Point(28, 352), Size = new Size(504, 6), Visible = false };
            Controls.Add(_bar);

            _go = new Button
            {
                Text = "התקנה", Size = new Size(120, 36),
                Location = new Point(412, 378),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(232, 232, 232),
                ForeColor = Color.FromArgb(17, 17, 17), Font = new Font("Segoe UI Semibold", 10),
            };
            _go.FlatAppearance.BorderSize = 0;
            // The async lambda lets the UI thread keep pumping messages while Install awaits
            // downloads and processes.
            _go.Click += async (s, e) => await Install();
            Controls.Add(_go);
            AcceptButton = _go;

            _cancel = new Button
            {
                Text = "ביטול", Size = new Size(100, 36),
                Location = new Point(302, 378),
                FlatStyle = FlatStyle.Flat, BackColor = Panel, ForeColor = Fg,
            };
            _cancel.FlatAppearance.BorderSize = 0;
            _cancel.Click += (s, e) => Close();
            Controls.Add(_cancel);
        }

        /// <summary>
        /// Runs the same install without a click, then closes even on failure, because Install
        /// catches its own exceptions. The 1.5 second delay leaves the final status readable before
        /// the window goes.
        /// </summary>
        public async Task RunQuiet()
        {
            await Install();
            await Task.Delay(1500);
            Close();
        }

        private CheckBox Check(string text, int y, bool on)
        {
            var c = new CheckBox
            {
                Text = text, Checked = on, AutoSize = true,
                Location = new Point(18, y), ForeColor = Fg,
            };
            _box.Controls.Add(c);
            return c;
        }

        private void Say(string t) { _status.Text = t; }

        private async Task Install()
        {
            // After success the same button acts as "finish", so a second call closes instead of
            // reinstalling.
            if (_done) { Close(); return; }
            _go.Enabled = false; _cancel.Enabled = false; _box.Enabled = false;
            _bar.Visible = true; _status.ForeColor = Dim;
            // A unique scratch folder such as ridge-setup-3f2a9c1b, made from the first 8 hex
            // characters of a new GUID; the finally block deletes it whether the install succeeded
            // or not.
            var temp = Path.Combine(Path.GetTempPath(), "ridge-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(temp);

                string version = null, zip = null;

                // The runtime is checked before and after its installer runs, so success is judged
                // by the folder on disk and not by the installer's exit.
                if (!HasRuntime())
                {
                    Say("מוריד את .NET 10 Desktop Runtime מ-Microsoft (בערך 60MB)…");
                    var dl = Path.Combine(temp, "windowsdesktop-runtime-win-x64.exe");
                    await Download(RuntimeUrl, dl);
                    // Stops before running the downloaded runtime installer if its Authenticode
                    // signer is not Microsoft.
                    if (!SignedByMicrosoft(dl))
                        throw new Exception("הקובץ של .NET לא חתום על ידי Microsoft, ההתקנה נעצרה.");

                    Say("מתקין את .NET 10. אם Windows שואל, צריך לאשר.");
                    _bar.Style = ProgressBarStyle.Marquee;
                    try
                    {
                        // The runas verb asks Windows for elevation. If the user declines,
                        // Win32Exception is swallowed, and the HasRuntime recheck below turns that
                        // into the retry message.
                        var p = Process.Start(new ProcessStartInfo(dl, "/install /quiet /norestart") { Verb = "runas", UseShellExecute = true });
                        await Task.Run(() => p.WaitForExit());
                    }
                    catch (System.ComponentModel.Win32Exception) { }
                    if (!HasRuntime()) throw new Exception(".NET 10 לא הותקן (אולי האישור של Windows בוטל). אפשר לנסות שוב.");
                }

                Say("בודק את הגרסה האחרונה…");
                _bar.Style = ProgressBarStyle.Continuous;

                string manifest;
                using (var wc = new WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.UserAgent] = "RidgeSetup";
                    // The ticks value makes each request URL different, so a cached copy of an
                    // older manifest is not returned.
                    manifest = await wc.DownloadStringTaskAsync(Channel + "?t=" + DateTime.UtcNow.Ticks);
                }
                var latest = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(manifest);
                // A missing key or a value that is not a string throws here; the exception reaches
                // the catch below and its message is shown.
                version = (string)latest["version"]; var file = (string)latest["file"];
                var sha = ((string)latest["sha256"]).ToLowerInvariant();
                var sig = (string)latest["signature"];

                // The signature covers version, file and hash together, so none of them can be
                // altered without failing this check; it runs before any package download.
                if (!VerifySignature(version, file, sha, sig))
                    throw new Exception("החתימה של הגרסה לא תקינה, ההתקנה נעצרה.");

                Say("מוריד את Ridge " + version + "…");
                zip = Path.Combine(temp, Path.GetFileName(file));
                await Download(new Uri(new Uri(Channel), file).AbsoluteUri, zip);

                using (var fs = File.OpenRead(zip))
                using (var sha256 = SHA256.Create())
                {
                    // BitConverter gives "AB-CD-…", so dashes are removed and case lowered to
                    // match the lowercased signed hash; a mismatch aborts before anything is
                    // extracted.
                    var got = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                    if (got != sha) throw new Exception("הקובץ שהורד לא תואם לחתימה, ההתקנה נעצרה.");
                }

                Say("מתקין…"); _bar.Style = ProgressBarStyle.Marquee;
                // Checkbox states are read here on the UI thread because PlaceFiles runs on a pool
                // thread, which must not touch the controls.
                var wantClaude = _claude.Checked;
                var wantAuto = _auto.Checked;
                var wantMenu = _menu.Checked;

                // Awaiting Task.Run keeps the window responsive while processes are killed, the
                // ZIP is extracted and the registry is written.
                await Task.Run(() => PlaceFiles(zip, version, wantAuto, wantMenu));

                // Same path that PlaceFiles extracted into, so the hook script is read from the
                // freshly installed version.
                var dir = Path.Combine(_dest, "versions", version);
                if (wantClaude)
                {
                    Say("מחבר את Claude Code…");
                    var ps1 = Path.Combine(dir, "setup", "Set-ClaudeHooks.ps1");
                    // A package without the script simply skips the Claude step, and no error is
                    // raised.
                    if (File.Exists(ps1))
                    {
                        var psi = new ProcessStartInfo("powershell.exe",
                            "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1 + "\" -NoPause")
                        { UseShellExecute = false, CreateNoWindow = true };
                        var p = Process.Start(psi);
                        // Waits at most 30 seconds and does not inspect the script's exit code, so
                        // a failed or slow hook script does not stop the install.
                        await Task.Run(() => p.WaitForExit(30000));
                    }
                }

                Say("מפעיל את Ridge…");
                // Ridge.exe at the root comes from the package's launcher folder that PlaceFiles
                // copied there.
                Process.Start(new ProcessStartInfo(Path.Combine(_dest, "Ridge.exe"))
                {
                    WorkingDirectory = _dest, UseShellExecute = true,
                });

                _bar.Style = ProgressBarStyle.Continuous; _bar.Value = 100;
                Say("Ridge " + version + " מותקן ופועל. האייקון שלו ליד השעון, לחיצה כפולה פותחת את ההגדרות.");
                _go.Text = "סיום"; _go.Enabled = true; _done = true;
            }
            catch (Exception ex)
            {
                _bar.Visible = false; _status.ForeColor = Color.FromArgb(255, 179, 179);
                // Any WebException, from the manifest or either download, gets one generic offline
                // message; other exceptions show their own text. The panel is re-enabled so
                // options can change before "נסה שוב" runs Install again.
                Say("ההתקנה נעצרה: " + (ex is WebException ? "אין חיבור לאינטרנט או שהאתר לא זמין." : ex.Message));
                _cancel.Text = "סגירה"; _cancel.Enabled = true;
                _go.Text = "נסה שוב"; _go.Enabled = true; _box.Enabled = true;
            }
            finally { try { Directory.Delete(temp, true); } catch { } }
        }

        /// <summary>
        /// סוגר את Ridge אם הוא רץ, פורס את הגרסה מתוך ה-ZIP אצל המשתמש בלי הרשאות מנהל,
        /// יוצר קיצור דרך, הפעלה עם Windows וכניסה ב"הוספה או הסרה".
        /// </summary>
        private void PlaceFiles(string zip, string version, bool auto, bool menu)
        {
            // Both process names are killed so the launcher files under _dest can be overwritten.
            // A process that cannot be killed is ignored, and the copy below may then fail on a
            // locked file.
            foreach (var name in new[] { "RidgeApp", "Ridge" })
                foreach (var p in Process.GetProcessesByName(name))
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
            // Short pause after the kills before files are replaced.
            Thread.Sleep(500);

            var versions = Path.Combine(_dest, "versions");
            var staging = Path.Combine(versions, version);
            // Reinstalling the same version first wipes its folder, since extraction into existing
            // files would fail.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            ZipFile.ExtractToDirectory(zip, staging);

            CopyDir(Path.Combine(staging, "launcher"), _dest);
            File.Copy(Path.Combine(staging, "setup", "uninstall.ps1"), Path.Combine(_dest, "uninstall.ps1"), true);
            // current.txt names the active version as plain ASCII and next.txt is removed. Then
            // every other version folder is deleted, matched by name case-insensitively; deletions
            // that fail are skipped.
            File.WriteAllText(Path.Combine(versions, "current.txt"), version, System.Text.Encoding.ASCII);
            try { File.Delete(Path.Combine(versions, "next.txt")); } catch { }
            foreach (var d in Directory.GetDirectories(versions))
                if (!string.Equals(Path.GetFileName(d), version, StringComparison.OrdinalIgnoreCase))
                    try { Directory.Delete(d, true); } catch { }

            var exe = Path.Combine(_dest, "Ridge.exe");
            var ico = Path.Combine(staging, "ridge.ico");
            var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ridge.lnk");
            // Unchecking the option removes an existing Start menu shortcut instead of leaving it
            // behind.
            if (menu) Shortcut(lnk, exe, _dest, ico);
            else if (File.Exists(lnk)) File.Delete(lnk);

            // The Run value holds the quoted exe path so paths with spaces start correctly. It is
            // deleted only if present, because DeleteValue throws for a missing value.
            using (var rk = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (auto) rk.SetValue("Ridge", "\"" + exe + "\"");
                else if (rk.GetValue("Ridge") != null) rk.DeleteValue("Ridge");
            }

            // הרשמה ב"הוספה או הסרה", כדי שאפשר יהיה להסיר מתוך Windows.
            var size = 0L;
            // Sums every file under _dest, versions included, except paths containing \webview\
            // and .log files. EstimatedSize is in KB, e.g. 52,428,800 bytes gives 51200.
            foreach (var f in new DirectoryInfo(_dest).GetFiles("*", SearchOption.AllDirectories))
                if (f.FullName.IndexOf("\\webview\\", StringComparison.OrdinalIgnoreCase) < 0 && f.Extension != ".log") size += f.Length;
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Ridge"))
            {
                key.SetValue("DisplayName", "Ridge");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "Ridge");
                key.SetValue("DisplayIcon", ico);
                key.SetValue("InstallLocation", _dest);
                key.SetValue("URLInfoAbout", SiteUrl);
                key.SetValue("UninstallString", "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(_dest, "uninstall.ps1") + "\"");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Copies the whole tree, overwriting existing files, and creates subfolders as needed;
        /// files already in the target and absent from the source are kept.
        /// </summary>
        private static void CopyDir(string from, string to)
        {
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Strips the source root and its separator, e.g. from C:\x\launcher and
                // C:\x\launcher\bin\a.dll, giving bin\a.dll under the target.
                var dest = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(f, dest, true);
            }
        }

        /// <summary>
        /// קיצור דרך דרך WScript.Shell שכבר מותקן ב-Windows. בלי COM interop ובלי מה שצריך
        /// להוסיף ל-csc.exe מהקומפילר של .NET Framework.
        /// </summary>
        private static void Shortcut(string lnk, string target, string dir, string icon)
        {
            // Late-bound COM through the ProgID; every property and method below is reached by
            // name with InvokeMember.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            var shell = Activator.CreateInstance(t);
            var l = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            var lt = l.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, l, new object[] { target });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, l, new object[] { dir });
            lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, l, new object[] { icon });
            lt.InvokeMember("Description", BindingFlags.SetProperty, null, l, new object[] { "Ridge" });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, l, null);
            // Both COM objects are released explicitly once the .lnk has been saved.
            Marshal.FinalReleaseComObject(l);
            Marshal.FinalReleaseComObject(shell);
        }

        private async Task Download(string url, string path)
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "RidgeSetup";
                // Each download resets the bar. The handler moves it only when the server reports
                // a total size and caps it at 100.
                _bar.Style = ProgressBarStyle.Continuous; _bar.Value = 0;
                wc.DownloadProgressChanged += (s, e) =>
                {
                    if (e.TotalBytesToReceive > 0) _bar.Value = Math.Min(100, e.ProgressPercentage);
                };
                await wc.DownloadFileTaskAsync(new Uri(url), path);
            }
        }

        private static bool HasRuntime()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App");
            // Looks for a version folder starting with "10." under Program
            // Files\dotnet\shared\Microsoft.WindowsDesktop.App, e.g. "10.0.1" counts and "9.0.5"
            // does not; a missing root returns false.
            return Directory.Exists(root) && Directory.GetDirectories(root).Any(x => Path.GetFileName(x).StartsWith("10."));
        }

        private static bool VerifySignature(string version, string file, string sha, string signature)
        {
            var raw = Convert.FromBase64String(PubKey);
            // A 72-byte CNG public blob: the fixed 8-byte header written next, then the 64 key
            // bytes copied from the end of the decoded key.
            var blob = new byte[72];
            new byte[] { 0x45, 0x43, 0x53, 0x31, 0x20, 0, 0, 0 }.CopyTo(blob, 0);
            Array.Copy(raw, raw.Length - 64, blob, 8, 64);
            using (var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
            using (var ecdsa = new ECDsaCng(key))
            {
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                // The signed message is the UTF-8 text version, newline, file, newline, lowercased
                // hash. Invalid base64 in the signature throws FormatException, which Install
                // catches.
                return ecdsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(version + "\n" + file + "\n" + sha), Convert.FromBase64String(signature));
            }
        }

        private static bool SignedByMicrosoft(string path)
        {
            try
            {
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                // The subject must name Microsoft Corporation before WinTrust.Verify is consulted.
                // An unsigned file makes CreateFromSignedFile throw, and the catch turns that,
                // like any other exception, into false.
                if (cert.Subject.IndexOf("O=Microsoft Corporation", StringComparison.Ordinal) < 0) return false;
                return WinTrust.Verify(path);
            }
            catch { return false; }
        }
    }
}
