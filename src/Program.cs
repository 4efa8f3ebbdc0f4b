/*
 * Allows only one running copy of the updater; a second launch brings the existing window forward
 * instead. For the first instance, a named mutex guards startup: it sets the working directory,
 * shows InitForm, then configures and starts CefSharp before running MainForm. CefSharp is shut
 * down after MainForm's loop ends. A second launch finds the first instance's window by its title,
 * shows it, switches to it and exits.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Coruscant_FW_Update
{
    static class Program
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        //声明函数：最小化、还原和显示窗口
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int ShowWindow(IntPtr hwnd, int nCmdShow);
        //将指定窗口切换到前台，并激活该窗口设置键盘焦点到该窗口
        [DllImport("User32.DLL")]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// Created during static initialization, before Main runs; initiallyOwned true lets the
        /// first process hold the named mutex.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "Coruscant_FW_Update"); //全局声明一次

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // A zero timeout makes a second instance get false at once instead of blocking
                // while the first holds the mutex.
                if (mutex.WaitOne(TimeSpan.Zero, true))//判断是否有其它实例在运行
                {
                    try
                    {
                        // Makes relative paths resolve beside the executable; if this fails, the
                        // error is only logged and startup continues.
                        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                        System.Console.WriteLine("Current Directory：" + Environment.CurrentDirectory);
                    }
                    catch (IOException ex)
                    {
                        System.Console.WriteLine("无法更改目录: " + ex.Message);
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // InitForm runs its own message loop to completion, so CEF setup and MainForm
                    // start only after it closes.
                    Application.Run(new InitForm());

                    var settings = new CefSettings();

                    settings.BrowserSubprocessPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CefSharp.BrowserSubprocess.exe");

                    settings.MultiThreadedMessageLoop = true;

                    string str = PixelRatio.pixelRatio.ToString();
                    // Cultures with a comma decimal separator format 1.25 as "1,25", which the
                    // Chromium switch expects as "1.25".
                    str = str.Replace(',', '.');
                    settings.CefCommandLineArgs.Add("force-device-scale-factor", str);
                    settings.CefCommandLineArgs.Add("disable-web-security", "1");
                    settings.CefCommandLineArgs.Add("allow-file-access-from-files", "1");
                    settings.CefCommandLineArgs.Add("disable-renderer-backgrounding", "1");
                    settings.CefCommandLineArgs.Add("disable-gpu-vsync", "1");

                    settings.WindowlessRenderingEnabled = true;
                    settings.RegisterScheme(new CefCustomScheme
                    {
                        SchemeName = "corsairhtml",
                        SchemeHandlerFactory = new HtmlResourceHandlerFactory(),
                        IsCorsEnabled = true,
                    });

                    // Must come after every setting is filled in and before MainForm creates
                    // browsers; Cef.Shutdown runs once MainForm's loop returns.
                    Cef.Initialize(settings);
                    CefSharpSettings.ConcurrentTaskExecution = true;

                    Application.Run(new MainForm());
                    Cef.Shutdown();
                }
                else
                {
                    System.Console.WriteLine("APP is running! open MainForm");
                    var window = FindWindow(null, "XENEON EDGE Firmware Updater");
                    if (window != IntPtr.Zero)
                    {
                        // 5 is SW_SHOW.
                        ShowWindow(window, 5);
                        //窗体置顶（将窗口切换到前台，并激活该窗口，设置键盘焦点到该窗口）
                        //fAltTab 指示窗口是否用 Alt-Tab 键序列被切换。如果窗口是用快捷键序列切换的，则为 true；如果窗口是用其他方式（例如经由鼠标或经由 SetActiveWindow 函数）切换的，则为 false
                        SwitchToThisWindow(window, true);
                        // If no window has that exact title, this instance simply returns from
                        // Main without calling Exit.
                        Thread.Sleep(300);
                        Environment.Exit(1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any startup exception is only written to the console, and Main then returns.
                Console.WriteLine(ex.Message);
            }
        }
    }
}
