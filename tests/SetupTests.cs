/*
 * Runs SetupForm in process and reaches its private fields and methods by reflection, so renaming
 * one of them breaks these tests. xUnit builds a new instance for each test, so the constructor
 * and Dispose give every test its own temp root as the working folder and XDG_DATA_HOME, and put
 * both back afterwards. Tests that show the window drive it from Shown or EnabledChanged handlers,
 * because Application.Run blocks until the form closes. Registry values that PlaceFiles writes
 * under the current user are removed in a finally block whether the asserts pass or not.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Forms on several test threads at once crash the test host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RidgeSetup.Tests
{
    /// <summary>
    /// Each test gets a temp folder as its working folder, with a .NET 10 desktop runtime folder
    /// so the runtime check passes, and as XDG_DATA_HOME, so the install lands under it.
    /// </summary>
    public sealed class SetupTests : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Ridge";

        private readonly string _root = Path.Combine(Path.GetTempPath(), "ridge-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These are saved so Dispose can restore them; if XDG_DATA_HOME was unset, _xdg is null,
        /// and setting null removes the variable again.
        /// </summary>
        private readonly string _cwd = Environment.CurrentDirectory;
        private readonly string _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public SetupTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "dotnet", "shared", "Microsoft.WindowsDesktop.App", "10.0.0"));
            Environment.CurrentDirectory = _root;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        }

        public void Dispose()
        {
            // The working folder goes back first, because Windows will not delete a folder that is
            // still the process's current directory.
            Environment.CurrentDirectory = _cwd;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
            Directory.Delete(_root, true);
        }

        private string Dest { get { return Path.Combine(_root, "Ridge"); } }

        /// <summary>
        /// GetField returns null for an unknown name, so a wrong or renamed field surfaces as a
        /// NullReferenceException.
        /// </summary>
        private static T Get<T>(object form, string name)
        {
            return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static object Call(object form, string name, params object[] args)
        {
            // Static is included so static members such as SignedByMicrosoft can be called with a
            // null form; more than one overload of the same name would make GetMethod throw.
            var m = typeof(SetupForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            // Unwrapping the reflection wrapper lets tests and failures see the method's own
            // exception type.
            try { return m.Invoke(form, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        [Fact]
        public void WindowOpensAndCancelClosesWithoutInstalling()
        {
            var form = new SetupForm();
            var shown = false;
            form.Shown += (s, e) =>
            {
                // This is read inside the handler, while the window is up; once Run returns, the
                // form is closed and disposed.
                shown = form.Visible;
                Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
                Assert.True(Get<CheckBox>(form, "_auto").Checked && Get<CheckBox>(form, "_menu").Checked);
                // The Claude option is on, and can be changed, only when the profile has .claude.
                var hasClaude = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude"));
                Assert.Equal(hasClaude, Get<CheckBox>(form, "_claude").Checked);
                Assert.Equal(hasClaude, Get<CheckBox>(form, "_claude").Enabled);
                // Clicking cancel is expected to end Run with the window disposed and nothing
                // placed under Dest.
                Get<Button>(form, "_cancel").PerformClick();
            };
            Application.Run(form);
            Assert.True(shown);
            Assert.True(form.IsDisposed);
            Assert.False(Directory.Exists(Dest));
        }

        [Fact]
        public void FailedInstallSaysWhyAndOffersTryAgain()
        {
            var form = new SetupForm();
            var go = Get<Button>(form, "_go");
            var cancel = Get<Button>(form, "_cancel");
            // This snapshot lets the test count only the ridge-setup-* temp folder that this run
            // creates.
            var before = Directory.GetDirectories(Path.GetTempPath(), "ridge-setup-*");
            string[] during = null;
            string status = null, goText = null, cancelText = null;
            bool goEnabled = false, cancelEnabled = false;
            var box = Get<Panel>(form, "_box");
            box.EnabledChanged += (s, e) =>
            {
                // The options are editable again: the run has ended, and its finally block has
                // not run yet.
                if (!box.Enabled) return;
                // This is captured here because the run's temp folder still exists; the asserts
                // after Run expect exactly one new folder, already removed.
                during = Directory.GetDirectories(Path.GetTempPath(), "ridge-setup-*").Except(before).ToArray();
                status = Get<Label>(form, "_status").Text;
                goText = go.Text; goEnabled = go.Enabled;
                cancelText = cancel.Text; cancelEnabled = cancel.Enabled;
                // The close is posted to the message loop rather than called here, so it happens
                // after this handler returns and the run can finish first.
                form.BeginInvoke(new Action(form.Close));
            };
            // The click starts the install once the window is shown; the test expects that run to
            // fail and re-enable the options.
            form.Shown += (s, e) => go.PerformClick();
            Application.Run(form);

            Assert.Equal("ההתקנה נעצרה: אין חיבור לאינטרנט או שהאתר לא זמין.", status);
            Assert.Equal("נסה שוב", goText);
            Assert.Equal("סגירה", cancelText);
            Assert.True(goEnabled && cancelEnabled);
            Assert.Equal(1, during.Length);
            Assert.False(Directory.Exists(during[0]));
        }

        [Fact]
        public void QuietInstallClosesByItself()
        {
            var started = DateTime.UtcNow;
            // Upper case checks that Main matches the switch without regard to case; the call
            // blocks until the window closes by itself.
            Program.Main(new[] { "/QUIET" });
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1.5));
        }

        [Fact]
        public void UnsignedRuntimeInstallerIsRefused()
        {
            var exe = Path.Combine(_root, "windowsdesktop-runtime-win-x64.exe");
            // Four bytes with no signature; the check must answer false rather than throw.
            File.WriteAllBytes(exe, new byte[] { 0x4D, 0x5A, 0, 0 });
            Assert.False((bool)Call(null, "SignedByMicrosoft", exe));
        }

        [Fact]
        public void PlaceFilesInstallsTheVersionAndRegistersIt()
        {
            var src = Path.Combine(_root, "pkg");
            Directory.CreateDirectory(Path.Combine(src, "launcher", "sub"));
            Directory.CreateDirectory(Path.Combine(src, "setup"));
            File.WriteAllBytes(Path.Combine(src, "launcher", "Ridge.exe"), new byte[4096]);
            File.WriteAllBytes(Path.Combine(src, "launcher", "sub", "a.dll"), new byte[2048]);
            File.WriteAllBytes(Path.Combine(src, "launcher", "run.log"), new byte[20480]);
            File.WriteAllBytes(Path.Combine(src, "setup", "uninstall.ps1"), new byte[1024]);
            var zip = Path.Combine(_root, "ridge-1.2.3.zip");
            ZipFile.CreateFromDirectory(src, zip);
            var versions = Path.Combine(Dest, "versions");
            // A prior version folder and next.txt stand for an earlier install that PlaceFiles is
            // expected to clear.
            Directory.CreateDirectory(Path.Combine(versions, "1.0.0"));
            File.WriteAllText(Path.Combine(versions, "next.txt"), "1.0.0");

            try
            {
                using (var form = new SetupForm())
                {
                    // The third argument decides the Run entry: true here writes it, and false in
                    // the second call removes it.
                    Call(form, "PlaceFiles", zip, "1.2.3", true, false);
                    Assert.True(File.Exists(Path.Combine(versions, "1.2.3", "launcher", "Ridge.exe")));
                    // The launcher contents, subfolders included, also land directly in the
                    // install folder, and setup files sit beside them.
                    Assert.True(File.Exists(Path.Combine(Dest, "sub", "a.dll")));
                    Assert.True(File.Exists(Path.Combine(Dest, "uninstall.ps1")));
                    Assert.Equal("1.2.3", File.ReadAllText(Path.Combine(versions, "current.txt")));
                    Assert.False(File.Exists(Path.Combine(versions, "next.txt")));
                    Assert.False(Directory.Exists(Path.Combine(versions, "1.0.0")));
                    using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                        Assert.Equal("\"" + Path.Combine(Dest, "Ridge.exe") + "\"", run.GetValue("Ridge"));
                    using (var entry = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    {
                        Assert.Equal("1.2.3", entry.GetValue("DisplayVersion"));
                        // (4096 + 2048 + 1024) twice, in the version and in the install folder, and the
                        // 5 bytes of current.txt: 14341 bytes, 14 KB. The two copies of run.log would make it 34.
                        Assert.Equal(14, entry.GetValue("EstimatedSize"));
                    }

                    Call(form, "PlaceFiles", zip, "1.2.3", false, false);
                    using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                        Assert.Null(run.GetValue("Ridge"));
                }
            }
            finally
            {
                // CreateSubKey opens the key writable, which the read-only OpenSubKey would not;
                // passing false makes both deletes quiet when the value or key is absent.
                using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                    run.DeleteValue("Ridge", false);
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
        }
    }
}
