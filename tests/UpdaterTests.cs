/*
 * Tests run the program's MainForm in this process against the simulated display, whose state
 * lives in the XENEON_EDGE_ environment variables. Terminal takes over Console, so the page's
 * script calls appear in Output and lines passed to Type reach the program as its input. App
 * builds on Terminal: its base constructor sets the device variables and Console before Cef starts
 * and the form is built on the shared ui thread. Tests poll Output for printed script text.
 * Environment variables, Console and the ui thread are process-wide, so each App overwrites what
 * an earlier one set.
 */
using CefSharp;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Coruscant_FW_Update.Tests
{
    // Each test runs the program's own MainForm, with the stand-ins of stubs/ as the program loads them:
    // what the page is told is what the stand-in browser prints, and the page's calls come from its input.
    public class UpdaterTests
    {
        [Fact]
        public void StartMeasuresTheDisplayAndOpensThePage()
        {
            // Zero, not the default 1, so the later check shows that InitForm really stored a
            // measured ratio.
            PixelRatio.pixelRatio = 0;
            // InitForm gets its own STA thread and message loop, and the Join only succeeds if the
            // form closes itself within 10 seconds.
            var init = new Thread(() => Application.Run(new InitForm()));
            init.SetApartmentState(ApartmentState.STA);
            init.Start();
            Assert.True(init.Join(10000));
            Assert.True(PixelRatio.pixelRatio > 0);

            // the program itself, as the README starts it
            var start = new ProcessStartInfo("mono", typeof(MainForm).Assembly.Location) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // The child gets a copy of this environment, so removing STM there means the simulated
            // display counts as unplugged in the child.
            start.EnvironmentVariables.Remove("XENEON_EDGE_STM");
            using (Process program = Process.Start(start))
            {
                var output = new StringBuilder();
                var loaded = new ManualResetEventSlim();
                program.OutputDataReceived += (sender, e) =>
                {
                    lock (output) output.AppendLine(e.Data);
                    // e.Data is null once the stream ends, so it is checked before StartsWith; the
                    // first refreshLanguage line marks the page as loaded.
                    if (e.Data != null && e.Data.StartsWith("refreshLanguage(")) loaded.Set();
                };
                program.BeginOutputReadLine();
                bool opened = loaded.Wait(15000);
                // Sent even if the page never loaded, so the child still gets a chance to close
                // before being killed.
                program.StandardInput.WriteLine("bridge.setWindowState('close')");
                bool closed = program.WaitForExit(10000);
                // Kill keeps a hung child from outliving the test.
                if (!closed) program.Kill();
                lock (output) Assert.True(opened && closed && output.ToString().Contains("window.language = {"), output.ToString());
            }
        }

        [Fact]
        public void MainPageIsFilledWithVersionAndLanguages()
        {
            using (var app = new App(stm: null))
            {
                // App sets the culture to zh-CN before building the form, which is the language
                // expected here.
                Assert.True(app.WaitFor("refreshLanguage('zh-cn')"), app.Output);
                Assert.Contains("document.getElementById('labVersion').innerText = 'V1.0.0.0'", app.Output);
                // Greedy .* stops at the last ';' on that line, because '.' does not cross a
                // newline.
                string language = Regex.Match(app.Output, "window.language = (.*);").Groups[1].Value;
                Assert.Contains("\"en-us\"", language);
                Assert.Contains("\"zh-cn\"", language);
            }
        }

        // versions are compared by their numbers, not as text, and a '?' in the flash version reads as 0
        [Theory]
        [InlineData("1.0.10", "0501V_RC21", true)]
        [InlineData("V1.0.17", "0501V_RC21", false)]
        [InlineData("V1.0.17", "0501V_RC3", true)]
        [InlineData("V1.0.17", "0501V_RC?21", false)]
        public void DeviceStateOffersAnUpdateOnlyForOlderFirmware(string stm, string rtd, bool offered)
        {
            using (var app = new App(stm, rtd))
            {
                // Row three: RC3 against RC21 compares 3 < 21, so an update is offered even though
                // "RC3" sorts after "RC21" as text.
                if (offered)
                {
                    Assert.True(app.WaitFor("window.deviceConnect = true"), app.Output);
                    Assert.DoesNotContain("setUpdateState", app.Output);
                }
                else
                {
                    // When both versions are current, the page gets success1 instead of an update
                    // offer.
                    Assert.True(app.WaitFor("setUpdateState('success1')"), app.Output);
                }
            }
        }

        [Fact]
        public void RunningIcueIsToldToThePage()
        {
            string icue = Path.Combine(Path.GetTempPath(), "iCUE");
            // A copy of sleep under the name iCUE gives a running process with that name for 30
            // seconds.
            File.Copy("/bin/sleep", icue, true);
            using (Process process = Process.Start(icue, "30"))
            using (var app = new App(stm: "1.0.10"))
            {
                Assert.True(app.WaitFor("window.icueOpend = true"), app.Output);
                // Killed inside the using, because disposing a Process object does not end the
                // process.
                process.Kill();
            }
        }

        [Fact]
        public void UpdateFlashesStmTouchAndRtdWithRisingProgress()
        {
            // Each version here is older than its target (1.0.10 < 1.0.17, RC15 < RC21,
            // V2.0.20_RC10 < V2.0.26_RC19), so all three parts are flashed.
            using (var app = new App(stm: "1.0.10", rtd: "0501V_RC15", touch: "V2.0.20_RC10"))
            {
                Assert.True(app.WaitFor("window.deviceConnect = true"), app.Output);
                app.Type("bridge.updateFirmware()");
                Assert.True(app.WaitFor("setUpdateState('success')", 120), app.Output);
                Assert.DoesNotContain("setUpdateState('fail')", app.Output);
                int[] progress = Regex.Matches(app.Output, @"setProgress\('(\d+)'\)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
                // Every setProgress value from the whole update must be non-decreasing, and the
                // last one must be 100.
                Assert.Equal(progress.OrderBy(p => p), progress);
                Assert.Equal(100, progress.Last());
                Assert.Equal("V1.0.17", Environment.GetEnvironmentVariable("XENEON_EDGE_STM"));
                Assert.Equal("0501V_RC21", Environment.GetEnvironmentVariable("XENEON_EDGE_RTD"));
                Assert.Equal("V2.0.26_RC19", XLIAPApi.GetFwVersion(0));
            }
        }

        // the touch controller goes before it shows in IAP mode, or while it is flashed, alone or after the STM
        [Theory]
        [InlineData("V1.0.17", "value = '2'", 1500)]
        [InlineData("V1.0.17", "setProgress(", 0)]
        [InlineData("1.0.10", "setProgress('90')", 0)]
        public void UpdateFailsWhenTheTouchControllerIsGone(string stm, string printed, int delay)
        {
            // Rows: the touch controller is removed 1.5 s after "value = '2'" is printed; at the
            // first progress line; or, with an older STM, once the STM flash reaches 90.
            using (var app = new App(stm, touch: "V2.0.20_RC10"))
            {
                Assert.True(app.WaitFor("window.deviceConnect = true"), app.Output);
                app.Type("bridge.updateFirmware()");
                Assert.True(app.WaitFor(printed), app.Output);
                Thread.Sleep(delay);
                // Clearing XENEON_EDGE_TOUCH is how the touch controller is unplugged in the
                // simulation.
                Environment.SetEnvironmentVariable("XENEON_EDGE_TOUCH", null);
                Assert.True(app.WaitFor("setUpdateState('fail')", 30), app.Output);
            }
        }

        [Fact]
        public void WindowFrameIsDrivenFromThePage()
        {
            using (var app = new App(stm: null))
            {
                app.Type("bridge.setWindowState('max')");
                Assert.True(app.WaitFor("setFormState('max')"), app.Output);
                Assert.Equal(FormWindowState.Maximized, app.WindowState);
                // A title double-click toggles from maximised back to normal.
                app.Type("bridge.titleDblClick()");
                Assert.True(app.WaitFor("setFormState('normal')"), app.Output);
                Assert.Equal(FormWindowState.Normal, app.WindowState);
                // These two print nothing in reply, so the only check on them is that no
                // "Uncaught" appears by the time the minimise reply arrives.
                app.Type("bridge.moveWindow()");
                app.Type("bridge.resizeWindow('left')");
                app.Type("bridge.setWindowState('min')");
                Assert.True(app.WaitFor("setFormState('min')"), app.Output);
                Assert.DoesNotContain("Uncaught", app.Output);
            }
        }

        [Fact]
        public void TouchDriverIsExtractedAtLoad()
        {
            string driver = Path.Combine(Path.GetTempPath(), "DRIVER"), lib = Path.Combine(Path.GetTempPath(), "LIB");
            // Removed first, so finding them afterwards shows that loading the program created
            // them.
            foreach (string dir in new[] { driver, lib }.Where(Directory.Exists))
            {
                Directory.Delete(dir, true);
            }
            using (var app = new App(stm: null))
            {
                Assert.True(app.WaitFor("Install Touch Dll"), app.Output);
                Assert.True(SpinWait.SpinUntil(() => Directory.Exists(driver) && Directory.Exists(lib), 10000));
            }
        }

        // standard output and input, as the stand-in browser uses them, with the device of the environment
        private class Terminal : TextReader
        {
            /// <summary>
            /// Holds everything written to the console since this Terminal replaced Console's
            /// writer.
            /// </summary>
            private readonly StringWriter text = new StringWriter();
            /// <summary>
            /// The synchronized wrapper serialises writes from several threads, and Output locks on
            /// this same wrapper while reading.
            /// </summary>
            private readonly TextWriter output;
            /// <summary>
            /// Lines passed to Type queue here until the program reads them.
            /// </summary>
            private readonly BlockingCollection<string> input = new BlockingCollection<string>();

            public Terminal(string stm, string rtd = "0501V_RC21", string touch = null)
            {
                // A null value removes the variable; a null touch means no touch controller is
                // plugged in.
                Environment.SetEnvironmentVariable("XENEON_EDGE_STM", stm);
                Environment.SetEnvironmentVariable("XENEON_EDGE_RTD", rtd);
                Environment.SetEnvironmentVariable("XENEON_EDGE_TOUCH", touch);
                output = TextWriter.Synchronized(text);
                Console.SetOut(output);
                Console.SetIn(this);
            }

            public string Output
            {
                get { lock (output) return text.ToString(); }
            }

            /// <summary>
            /// Take blocks the reading thread until a line is typed.
            /// </summary>
            public override string ReadLine() => input.Take();

            public void Type(string line) => input.Add(line);

            /// <summary>
            /// Polls Output until the text appears or the time runs out, and returns false on a
            /// timeout so that tests can show Output as the failure message.
            /// </summary>
            public bool WaitFor(string printed, int seconds = 15) => SpinWait.SpinUntil(() => Output.Contains(printed), seconds * 1000);
        }

        // every MainForm runs on one UI thread, as in the program: Mono's WindowsFormsSynchronizationContext
        // posts to the thread that first made it, and MainForm awaits on it
        private static readonly Control ui = StartUiThread();

        /// <summary>
        /// Runs once, from the static field's initializer, so every App and test shares this
        /// thread.
        /// </summary>
        private static Control StartUiThread()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                control = new Control();
                // Forces the handle into existence on this thread so that Invoke from test threads
                // can run code here.
                control.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits so that control is already set when it is returned.
            ready.Wait();
            return control;
        }

        // MainForm shown after Cef is set up as Program sets it up
        private class App : Terminal, IDisposable
        {
            private MainForm form;

            public App(string stm, string rtd = "0501V_RC21", string touch = null) : base(stm, rtd, touch)
            {
                var settings = new CefSettings();
                // Registers the same scheme handler that Program registers before Cef.Initialize.
                settings.RegisterScheme(new CefCustomScheme { SchemeName = "corsairhtml", SchemeHandlerFactory = new HtmlResourceHandlerFactory() });
                Cef.Initialize(settings);
                ui.Invoke((MethodInvoker)(() =>
                {
                    // CurrentCulture is per thread, so it is set on the ui thread that builds the
                    // form.
                    CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
                    form = new MainForm();
                    form.Show();
                }));
            }

            /// <summary>
            /// Invoke returns object, so the cast unwraps the state read on the ui thread.
            /// </summary>
            public FormWindowState WindowState => (FormWindowState)ui.Invoke((Func<FormWindowState>)(() => form.WindowState));

            /// <summary>
            /// Because App lists IDisposable again, the using statement calls this method instead
            /// of TextReader's Dispose.
            /// </summary>
            public new void Dispose()
            {
                Type("bridge.setWindowState('close')");
                // Waits up to 10 s for the page to close the form, without failing if it does not,
                // and only then shuts Cef down.
                SpinWait.SpinUntil(() => form.IsDisposed, 10000);
                Cef.Shutdown();
            }
        }
    }
}
