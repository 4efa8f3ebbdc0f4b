/*
 * Hosts a CefSharp page that shows firmware state for a device handled by LcdDevice and drives
 * updates of three firmware parts: an STM image flashed through the boot-mode handle, an RTD image
 * flashed through the normal handle, and a touch image flashed through XLIAPApi. Device events
 * arrive in DeviceCallback and BootCallback, are moved onto the UI thread and handled in
 * ExecMsgInfo, which reports progress and state to the page through ExecuteScriptAsync.
 * CheckVersion compares device versions with the embedded images. UpdateFirmware turns that result
 * into the upgradeType bitmask, and ExecUpdateFirmware starts the first part; each later part is
 * started by CheckVersion after the device reports back. A one-second timer and the window helpers
 * keep the page's connection, process and window state in step.
 */
using AntdUI;
using CefSharp;
using CefSharp.WinForms;
using CoruscantLibrary;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace Coruscant_FW_Update
{
    /// <summary>
    /// State is held in plain fields that are read and written from the UI thread (device callbacks
    /// after BeginInvoke), from Task.Run bodies and from the System.Timers.Timer thread.
    /// </summary>
    public class MainForm : Window
    {
        /// <summary>
        /// Set on the first FrameLoadEnd of any URL; MainForm_Resize sends no scripts until then.
        /// </summary>
        private bool isBrowserInit = false;
        /// <summary>
        /// CheckVersion writes the touch image here when a newer touch version is found, and both
        /// touch upgrade paths pass this path to XLIAPApi.DeviceFwUpgrade.
        /// </summary>
        private string tempFilePath = Path.Combine(Path.GetTempPath(), "touch.hex");
        /// <summary>
        /// InitBin assigns this over rtdBin.Info.Version, so RTD comparisons use this string rather
        /// than whatever the RTD image carries; lowercased, it splits into the parts 0501 and 21,
        /// which compare as 501 and 21.
        /// </summary>
        private string DefaultRtdVersion = "0501V_RC21";
        /// <summary>
        /// Version of the embedded touch image; CheckVersion lowercases it and drops every v,
        /// giving 2.0.26_rc19, which IsNewVersion splits into 2, 0, 26, 19.
        /// </summary>
        private string DefaultTouchVersion = "V2.0.26_RC19";

        private string MonitorSN = string.Empty;

        /// <summary>
        /// Handle for the device in normal mode, reporting to DeviceCallback; it is created only
        /// after the page has finished loading.
        /// </summary>
        private LcdDevice device;
        /// <summary>
        /// Handle for the device in boot mode, used for the STM flash and reporting to
        /// BootCallback.
        /// </summary>
        private LcdDevice boot;
        /// <summary>
        /// Fires every second on a pool thread to refresh the process and connection flags on the
        /// page.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Parsed embedded STM and RTD images, created in InitBin before the page load starts.
        /// </summary>
        private StmBin stmBin;
        private RtdBin rtdBin;

        /// <summary>
        /// Set by CheckVersion when the embedded image is newer than the device; UpdateFirmware
        /// maps them to bits 0, 1 and 2 of upgradeType.
        /// </summary>
        private bool StmNewVersion = false;
        private bool RtdNewVersion = false;
        private bool TouchNewVersion = false;

        /// <summary>
        /// In normal mode the page sees a connection only when both this and IsReadVersion are
        /// true; boot-mode presence bypasses both.
        /// </summary>
        private bool IsDeviceConnect = false;
        private bool IsReadVersion = false;
        /// <summary>
        /// Set by Timer_Elapsed when one of two watched process names is running, and sent to the
        /// page on every state refresh.
        /// </summary>
        private bool IsIcueRunning = false;

        /// <summary>
        /// ReleaseCapture and SendMessage let the page hand mouse drags to Windows for moving and
        /// sizing the window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern int CallNextHookEx(int idHook, int nCode, int wParam, IntPtr lParam);

        /// <summary>
        /// The SC_SIZE system command (0xF000); ResizeWindow ORs an edge code into its low bits.
        /// </summary>
        const int SC_SIZE = 61440;

        /// <summary>
        /// Wires up the page before MainForm_Load starts loading it: the bridge object is
        /// registered first, then the console, error and navigation events are hooked.
        /// </summary>
        public MainForm()
        {
            // Creates browser, which every following line uses.
            InitializeComponent();
            DirectoryManager.Init();
            string language = CultureInfo.CurrentCulture.Name.ToLower();
            Debug.WriteLine("====================>language: " + language);
            // Registered under the name bridge with async binding; the object is given this form.
            browser.JavascriptObjectRepository.Register("bridge", new BridgeObject(this), isAsync: true, options: null);

            // 添加控制台消息监听
            browser.ConsoleMessage += (sender, args) =>
            {
                Debug.WriteLine($"[JS] {args.Source} {args.Message} Line:{args.Line}");
            };

            // 添加错误监听
            browser.LoadError += (sender, args) =>
            {
                Debug.WriteLine("Load Error: " + args.ErrorText);
            };

            // 监听导航事件
            browser.FrameLoadStart += (sender, args) =>
            {
                if (args.Url == "corsairhtml://local/index.html")
                {
                    Debug.WriteLine("FrameLoadStart:" + args.Url);
                }
            };

            // Runs each time a frame load ends; all page setup happens only for the index page
            // URL.
            browser.FrameLoadEnd += (sender, args) =>
            {
                Debug.WriteLine("FrameLoadEnd: " + args.Url);
                // Set before the URL check, so any finished load lets MainForm_Resize start
                // sending scripts.
                this.isBrowserInit = true;
                // Update VIEW
                if (args.Url == "corsairhtml://local/index.html")
                {
                    // Show Page
                    browser.ExecuteScriptAsync($"addFrosting('{BitmapToBase64(Properties.Resources.image_frosting)}')");
                    // Images go in inline as PNG data URIs built by BitmapToBase64, so the page
                    // needs no image files; the label shows the assembly version with a V prefix.
                    browser.ExecuteScriptAsync($"document.getElementById('labVersion').innerText = 'V{Assembly.GetExecutingAssembly().GetName().Version.ToString()}'");
                    browser.ExecuteScriptAsync($"document.getElementById('imgMin').src = '{BitmapToBase64(Properties.Resources.btn_min)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('imgMax').src = '{BitmapToBase64(Properties.Resources.btn_max)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('imgClose').src = '{BitmapToBase64(Properties.Resources.btn_close)}'");

                    browser.ExecuteScriptAsync($"document.getElementById('logo').src = '{BitmapToBase64(Properties.Resources.icon1)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('languageArrow').src = '{BitmapToBase64(Properties.Resources.arrow)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('backImage1').src = '{BitmapToBase64(Properties.Resources.image_back)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('backImage2').src = '{BitmapToBase64(Properties.Resources.image_back)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('backImage3').src = '{BitmapToBase64(Properties.Resources.image_back)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('backImage4').src = '{BitmapToBase64(Properties.Resources.image_back)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('deviceLogo1').src = '{BitmapToBase64(Properties.Resources.icon2)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('deviceLogo2').src = '{BitmapToBase64(Properties.Resources.icon2)}'");
                    browser.ExecuteScriptAsync($"document.getElementById('deviceLine').src = '{BitmapToBase64(Properties.Resources.device_line)}'");

                    // The version text is shown only when both embedded images were parsed in
                    // InitBin.
                    if (stmBin is not null && rtdBin is not null)
                    {
                        browser.ExecuteScriptAsync("setVersion('v. 5.51.1')");
                    }

                    // The language table is defined as window.language in the frame before
                    // refreshLanguage is called with the lowercased culture name, for example
                    // en-us.
                    string language_json = HtmlResourceSchemeHandler.ReadEmbeddedHtml("language.json");
                    string js = "window.language = " + language_json + ";";

                    args.Frame.ExecuteJavaScriptAsync(js, "about:blank"); 
                    browser.ExecuteScriptAsync($"refreshLanguage('{language}')");

                    // After 500 ms the rest runs back on the UI thread through BeginInvoke: the
                    // form, created with Opacity 0, becomes visible, and only then are the device
                    // handles and the timer created, so device events start only once the page has
                    // loaded.
                    Task.Run(async () =>
                    {
                        await Task.Delay(500);
                        this.BeginInvoke(new MethodInvoker(() =>
                        {
                            // Init Device
                            this.Opacity = 1;
                            device = new LcdDevice(6940, 7437, DeviceCallback);
                            boot = new LcdDevice(6940, 8191, BootCallback);
                            // The monitor serial is looked up through WMI only if the normal-mode
                            // device is present at this point.
                            if (device.IsConnected)
                            {
                                MonitorSN = GetMonitorSN("XENEON EDGE");
                            }
                            // Add Timer
                            timer = new System.Timers.Timer();
                            timer.Interval = 1000;
                            timer.Elapsed += Timer_Elapsed;
                            timer.Start();
                        }));
                    });
                }
            };
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        /// <summary>
        /// Encodes any Bitmap as PNG and returns a data URI that can go straight into an img src;
        /// the MemoryStream is disposed after the bytes are copied out.
        /// </summary>
        public string BitmapToBase64(Bitmap bitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                byte[] imageBytes = ms.ToArray();
                string base64String = Convert.ToBase64String(imageBytes);
                return "data:image/png;base64," + base64String;
            }
        }

        /// <summary>
        /// The images are parsed before the page load starts, so FrameLoadEnd can see them; the
        /// touch driver check runs in the background and does not block the form.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            InitBin();
            browser.Load("corsairhtml://local/index.html");
            Task.Run(async () =>
            {
                await installTouchDll();
            });
        }

        private void InitBin()
        {
            stmBin = new StmBin(Properties.Resources.stm);
            rtdBin = new RtdBin(Properties.Resources.rtd);
            rtdBin.Info.Version = DefaultRtdVersion;
        }

        /// <summary>
        /// Device handles report from their own threads; BeginInvoke queues the handling on the UI
        /// thread, and the flag tells ExecMsgInfo which handle spoke.
        /// </summary>
        private void DeviceCallback(MsgInfo info)
        {
            this.BeginInvoke(new MethodInvoker(() =>
            {
                ExecMsgInfo(info, false);
            }));
        }

        private void BootCallback(MsgInfo info)
        {
            this.BeginInvoke(new MethodInvoker(() =>
            {
                ExecMsgInfo(info, true);
            }));
        }


        /// <summary>
        /// One handler for both handles: isInBoot selects the boot branch (STM flashing) or the
        /// normal branch (connection, version replies and RTD flashing). Progress values are scaled
        /// so that each mix of parts fills 0 to 100 once across the whole run.
        /// </summary>
        private void ExecMsgInfo(MsgInfo info, bool isInBoot)
        {
            if (isInBoot)
            {
                switch (info.Type)
                {
                    // When the boot device appears while bit 0 (STM) is set, the STM flash starts;
                    // this is the path taken after ExecUpdateFirmware asked the normal device to
                    // OpenBoot.
                    case DataType.Device:
                        if (GetBit(upgradeType, 0) == 1) //Stm
                        {
                            if (stmBin is not null)
                            {
                                isUpdating = true;
                                browser.ExecuteScriptAsync($"document.getElementById('btnOk').value = '2'; window.refreshView();");
                                boot.BootUpgrade(stmBin);
                            }
                            else
                            {
                                browser.ExecuteScriptAsync($"setUpdateState('fail')");
                            }
                        }
                        break;
                    // Losing the boot device mid-flash is reported as failure.
                    case DataType.RemoveDevice:
                        if (isUpdating)
                        {
                            browser.ExecuteScriptAsync($"setUpdateState('fail')");
                        }
                        break;
                    // Progress 100 ends the STM flash; the normal device later reconnects, and its
                    // version reply drives the next part.
                    case DataType.Progress:
                        Debug.WriteLine(info.Progress);
                        if (info.Progress == 100)
                        {
                            isUpdating = false;
                        }
                        if (upgradeType == 1) //Stm
                        {
                            browser.ExecuteScriptAsync($"setProgress('{info.Progress}')");
                        }
                        else
                        {
                            // STM takes the first 30 percent when RTD follows, or 85 when only
                            // touch follows. Example: upgradeType 5 (STM and touch) at progress 40
                            // shows 34; upgradeType 7 at 40 shows 12.
                            float progress = 0.3f;
                            if (GetBit(upgradeType, 1) == 0 && GetBit(upgradeType, 2) == 1) //Stm & Touch
                            {
                                progress = 0.85f;
                            }
                            browser.ExecuteScriptAsync($"setProgress('{(int)(info.Progress * progress)}')");
                        }
                        break;
                    // An open-boot acknowledgement on the boot handle counts as failure.
                    case DataType.OpenBoadAcked:
                        browser.ExecuteScriptAsync($"setUpdateState('fail')");
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (info.Type)
                {
                    // A reconnect during the RTD flash sets IsReboot so the delayed check after
                    // progress 100 does not query twice; versions are fetched with short pauses,
                    // info first, then the flash version, whose reply runs CheckVersion.
                    case DataType.Device:
                        if (this.isUpdateRtd)
                        {
                            this.IsReboot = true;
                        }
                        this.IsDeviceConnect = true;
                        this.SetDeviceAndIcueState();
                        Task.Run(async () =>
                        {
                            await Task.Delay(100);
                            this.device?.GetDeviceInfo();
                            await Task.Delay(200);
                            this.device?.GetFlashVersion();
                        });
                        break;
                    // A disconnect hides the device on the page and fails any update in progress.
                    case DataType.RemoveDevice:
                        this.IsDeviceConnect = false;
                        this.SetDeviceAndIcueState();
                        if (isUpdating)
                        {
                            browser.ExecuteScriptAsync($"setUpdateState('fail')");
                        }
                        break;
                    // The flash version reply is the point at which the device counts as read and
                    // versions are compared; CheckVersion(1) also starts the next pending part.
                    case DataType.GetFSVersionAcked:
                        Debug.WriteLine(device.FlashVersion);
                        IsReadVersion = true;
                        CheckVersion(1);
                        break;
                    // The info reply is only logged here; CheckVersion reads device.Info.Version
                    // later.
                    case DataType.GetDevInfoAcked:
                        Debug.WriteLine(device.Info.Version);
                        break;
                    // RTD progress. Alone it shows raw; otherwise it starts at 45 with weight 0.55
                    // (all three parts), at 10 with 0.9 (RTD and touch) or at 35 with 0.65 (STM
                    // and RTD), so every path ends at 100. Example: upgradeType 6 at progress 50
                    // shows 10 + 45 = 55.
                    case DataType.Progress:
                        Debug.WriteLine(info.Progress);
                        if (info.Progress == 100)
                        {
                            isUpdating = false;
                        }
                        if (upgradeType == 2) //Rtd
                        {
                            browser.ExecuteScriptAsync($"setProgress('{info.Progress}')");
                        }
                        else
                        {
                            float progress = 0.55f;
                            int startNum = 45;
                            if (GetBit(upgradeType, 0) == 0 && GetBit(upgradeType, 2) == 1) //Rtd & Touch
                            {
                                progress = 0.9f;
                                startNum = 10;
                            }
                            else if (GetBit(upgradeType, 0) == 1 && GetBit(upgradeType, 2) == 0) //Stm & Rtd
                            {
                                progress = 0.65f;
                                startNum = 35;
                            }
                            browser.ExecuteScriptAsync($"setProgress('{(int)(startNum + info.Progress * progress)}')");
                        }
                        // After the final 100, waits 8 seconds for the device to restart; if it
                        // reconnected in that time, the Device case has already queried versions
                        // and only the flag is cleared, otherwise the versions are requested here
                        // so CheckVersion still runs.
                        if (info.Progress == 100)
                        {
                            Task.Run(async () =>
                            {
                                await Task.Delay(8000);
                                if (this.IsReboot)
                                {
                                    this.IsReboot = false;
                                }
                                else
                                {
                                    this.device?.GetDeviceInfo();
                                    await Task.Delay(200);
                                    this.device?.GetFlashVersion();
                                }
                            });
                        }
                        break;
                    case DataType.OpenBoadAcked:

                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Progress callback passed to XLIAPApi.DeviceFwUpgrade. Alone, touch shows raw; otherwise
        /// it fills a 10 percent slice starting at 35 (all three), 90 (STM and touch) or 0 (RTD and
        /// touch). Example: upgradeType 7 at progress 60 shows 41.
        /// </summary>
        public void TouchProgress(int progress)
        {
            if (upgradeType == 4) //Touch
            {
                browser.ExecuteScriptAsync($"setProgress('{progress}')");
            }
            else
            {
                float progressd = 0.1f;
                int startNum = 35;
                if (GetBit(upgradeType, 0) == 1 && GetBit(upgradeType, 1) == 0) //Stm & Touch
                {
                    startNum = 90;
                }
                else if (GetBit(upgradeType, 0) == 0 && GetBit(upgradeType, 1) == 1) //Rtd & Touch
                {
                    startNum = 0;
                }
                browser.ExecuteScriptAsync($"setProgress('{(int)(startNum + progress * progressd)}')");
            }
            Debug.WriteLine("======================>" + progress);
            // At 100, waits 2 seconds and runs CheckVersion(2), which skips the filler steps and
            // moves on to RTD if bit 1 is set and RTD is still newer.
            if (progress == 100)
            {
                isUpdating = false;
                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    await CheckVersion(2);
                });
            }
        }

        /// <summary>
        /// Scans running touch devices and keeps the firmware version of the last one scanned,
        /// lowercased and trimmed; returns an empty string when none is found.
        /// </summary>
        private string GetTouchInfo()
        {
            string version = string.Empty;
            int retCount = XLIAPApi.ScanRunDevices();
            for (int i = 0; i < retCount; i++)
            {
                version = XLIAPApi.GetFwVersion(i);
            }
            if (!string.IsNullOrEmpty(version))
            {
                return version.ToLower().Trim();
            }
            return version;
        }

        /// <summary>
        /// Returns true only when verBin is strictly newer. Both strings are split on any run of
        /// the characters . v t _ r c, with empty parts dropped, and the numbers are compared left
        /// to right, counting missing parts as 0. Example: device 2.0.25_rc19 against bin
        /// 2.0.26_rc19 decides at index 2, giving true; 1.2 against 1.2.0 is equal, giving false.
        /// The class lists only lowercase letters, so callers lowercase first, and a part that is
        /// not a whole number makes int.Parse throw.
        /// </summary>
        private bool IsNewVersion(string verDevice, string verBin)
        {
            // 正则表达式分割（.v • T • _ • RC • rc）
            string[] partsDevice = Regex.Split(verDevice, "[.vt_rc]+");
            // 过滤掉空字符串（防止开头可能有分隔符导致的空值）
            partsDevice = partsDevice
                .Where(x => !string.IsNullOrEmpty(x))
                .ToArray();

            // 正则表达式分割（.v • T • _ • RC • rc）
            string[] partsBin = Regex.Split(verBin, "[.vt_rc]+");
            // 过滤掉空字符串（防止开头可能有分隔符导致的空值）
            partsBin = partsBin
                .Where(x => !string.IsNullOrEmpty(x))
                .ToArray();

            int len = partsBin.Length > partsDevice.Length ? partsBin.Length : partsDevice.Length;
            for (int i = 0; i < len; i++)
            {
                int cmpBin = 0;
                int cmpDevice = 0;
                if (i < partsBin.Length)
                {
                    cmpBin = int.Parse(partsBin[i]);
                }
                if (i < partsDevice.Length)
                {
                    cmpDevice = int.Parse(partsDevice[i]);
                }
                if (cmpBin > cmpDevice)
                {
                    return true;
                }
                if (cmpBin < cmpDevice)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares each device part with its embedded image, stores the three flags, then either
        /// reports the result or continues a running upgrade. It returns at once until the device
        /// has answered both version queries.
        /// </summary>
        private async Task CheckVersion(int deviceId)
        {
            if (device == null || device.Info.Version == null || device.FlashVersion == null)
            {
                return;
            }
            StmNewVersion = false;
            RtdNewVersion = false;
            TouchNewVersion = false;
            if (device is not null && device.IsConnected && stmBin is not null && rtdBin is not null)
            {
                // STM versions drop every v before comparison, so v1.2 and 1.2 compare equal.
                string binStmVer = stmBin.Info.Version.ToLower().Replace("v", "");
                string deviceStmVer = device.Info.Version.ToLower().Replace("v", "");
                Debug.WriteLine($"stm bin version:{binStmVer}, stm device version:{deviceStmVer}");
                StmNewVersion = IsNewVersion(deviceStmVer, binStmVer);
                
                Debug.WriteLine($"stm has new version: {StmNewVersion}");
                string binRtdVer = rtdBin.Info.Version.ToLower();
                string deviceRtdVer = device.FlashVersion.ToLower();
                // The placeholder characters ? and NUL in the flash version become 0, so they do
                // not reach int.Parse as non-digits.
                deviceRtdVer = deviceRtdVer.Replace('?', '0');
                deviceRtdVer = deviceRtdVer.Replace('\0', '0');
                Debug.WriteLine($"rtd bin version:{binRtdVer}, rtd device version:{deviceRtdVer}");
                RtdNewVersion = IsNewVersion(deviceRtdVer, binRtdVer);
                
                Debug.WriteLine($"rtd has new version: {RtdNewVersion}");
                // Touch counts as newer only if a running touch device reported a version.
                string deviceTouchInfo = GetTouchInfo();
                if (!string.IsNullOrEmpty(deviceTouchInfo))
                {
                    string binTouchVer = DefaultTouchVersion.ToLower().Replace("v", "");
                    Debug.WriteLine($"touch hex version:{binTouchVer}, device touch version:{deviceTouchInfo}");
                    TouchNewVersion = IsNewVersion(deviceTouchInfo, binTouchVer);
                }
                Debug.WriteLine($"touch has new version: {TouchNewVersion}");
                // The hex file is written only when a touch upgrade may follow, so the path exists
                // before DeviceFwUpgrade reads it.
                if (TouchNewVersion)
                {
                    File.WriteAllBytes(this.tempFilePath, Properties.Resources.touch);
                    Debug.WriteLine($"Hex file save to: {this.tempFilePath}");
                }
                // Nothing newer remains. After an STM or RTD flash, the serial is read and, 500 ms
                // later, written back before success is shown; without a flash the page gets the
                // plain success1 state.
                if (!StmNewVersion && !RtdNewVersion && !TouchNewVersion)
                {
                    if (this.isUpdateStm || this.isUpdateRtd)
                    {
                        this.isUpdateStm = false;
                        this.isUpdateRtd = false;
                        this.device?.ReadSN();
                        await Task.Delay(500);
                        this.device?.WriteSN(device.SN);
                        browser.ExecuteScriptAsync($"setUpdateState('success')");
                    }
                    else
                    {
                        browser.ExecuteScriptAsync($"setUpdateState('success1')");
                    }
                }
                else
                {
                    // Newer parts remain during an upgrade run (upgradeType is set only in
                    // UpdateFirmware). An STM image still newer after its flash means that flash
                    // failed; otherwise touch goes first, then RTD, each started from here.
                    if (upgradeType > 0)
                    {
                        this.isUpdateStm = false;
                        if (StmNewVersion)
                        {
                            browser.ExecuteScriptAsync($"setUpdateState('fail')");
                        }
                        else
                        {
                            Task.Run(async () =>
                            {
                                // After a device reconnect (deviceId 1), the bar advances one step
                                // every 2 seconds for 10 seconds, from 30, or from 85 when bit 1
                                // is clear and bit 2 is set. Example: upgradeType 5 shows 85 to
                                // 89, and upgradeType 7 shows 30 to 34.
                                if (deviceId != 2)
                                {
                                    int startNum = 30;
                                    if (GetBit(upgradeType, 1) == 0 && GetBit(upgradeType, 2) == 1) // Rtd,Touch
                                    {
                                        startNum = 85;
                                    }
                                    for (int i = 0; i < 5; i++)
                                    {
                                        browser.ExecuteScriptAsync($"setProgress('{startNum + i}')");
                                        await Task.Delay(2000);
                                    }
                                }
                                Debug.WriteLine($"upgradeType:{upgradeType}, TouchNewVersion:{TouchNewVersion}");
                                // Touch path: asks each running device to enter IAP mode, with one
                                // budget of 3 attempts shared across all devices, then rescans for
                                // IAP devices up to 3 times, 3 seconds apart, before flashing each
                                // one from tempFilePath.
                                if (GetBit(upgradeType, 2) == 1 && TouchNewVersion)
                                {
                                    int retry = 3;
                                    int retCount = XLIAPApi.ScanRunDevices();
                                    Debug.WriteLine($"===> ScanRunDevices:{retCount}");
                                    int ret = 0;
                                    for (int i = 0; i < retCount; i++)
                                    {
                                        string version = XLIAPApi.GetFwVersion(i);
                                        do
                                        {
                                            ret = XLIAPApi.EnterIAPMode(i);
                                            Debug.WriteLine($"===> EnterIAPMode:{i} {ret}");
                                            retry--;
                                        }
                                        while (ret <= 0 && retry > 0);
                                    }
                                    await Task.Delay(300);
                                    retry = 3;
                                    ret = 0;
                                    do
                                    {
                                        await Task.Delay(3000);
                                        retCount = XLIAPApi.ScanIAPDevices();
                                        Debug.WriteLine($"===> ScanIAPDevices:{retCount}");
                                        retry--;
                                    }
                                    while (retCount <= 0 && retry > 0);
                                    if (retCount > 0)
                                    {
                                        isUpdateTouch = true;
                                        for (int i = 0; i < retCount; i++)
                                        {
                                            // A nonzero return means that device's flash failed;
                                            // TouchProgress reports progress and finishes the
                                            // step.
                                            ret = XLIAPApi.DeviceFwUpgrade(i, this.tempFilePath, TouchProgress);
                                            if (ret != 0)
                                            {
                                                browser.ExecuteScriptAsync($"setUpdateState('fail')");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        browser.ExecuteScriptAsync($"setUpdateState('fail')");
                                    }
                                }
                                else if (GetBit(upgradeType, 1) == 1 && rtdBin is not null)
                                {
                                    this.IsReboot = false;
                                    this.isUpdateRtd = true;
                                    this.device?.FlashUpgrade(rtdBin);
                                }
                            });
                        }
                    }
                    
                }
            }
        }

        // 获取产品序列号
        public string GetMonitorSN(string device)
        {
            // Reads the WMI WmiMonitorID entries and returns the ASCII serial of the first monitor
            // whose friendly name equals device exactly. Each ushort element holds one character,
            // with NUL padding trimmed; a value above 255 makes Convert.ToByte throw, which the
            // catch turns into null, as it does when nothing matches.
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM WmiMonitorID"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string name = string.Empty;
                        string sn = string.Empty;
                        ushort[] friendlyNameArray = obj["UserFriendlyName"] as ushort[];
                        if (friendlyNameArray != null && friendlyNameArray.Length > 0)
                        {
                            byte[] nameBytes = Array.ConvertAll(friendlyNameArray, Convert.ToByte);
                            name = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0');
                        }
                        ushort[] snArray = obj["SerialNumberID"] as ushort[];
                        if (snArray != null && snArray.Length > 0)
                        {
                            byte[] snBytes = Array.ConvertAll(snArray, Convert.ToByte);
                            sn = Encoding.ASCII.GetString(snBytes).TrimEnd('\0');
                        }
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(sn) && name == device)
                        {
                            return sn;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Runs on a pool thread every second: flags the process as running if any process name
        /// equals the first name or contains the second, then republishes the state to the page.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.IsIcueRunning = false;
            foreach (Process p in Process.GetProcesses())
            {
                if (p.ProcessName == "iCUE")
                {
                    this.IsIcueRunning = true;
                    break;
                }
                else if (p.ProcessName.Contains("Coruscant_LCD_Tool"))
                {
                    this.IsIcueRunning = true;
                    break;
                }
            }
            SetDeviceAndIcueState();
        }

        /// <summary>
        /// Boot-mode presence alone counts as connected; in normal mode the page sees a connection
        /// only after the flash version has been read. Both branches also send the process flag and
        /// redraw the page.
        /// </summary>
        private void SetDeviceAndIcueState()
        {
            if (boot.IsConnected)
            {
                string icueOpend_str = (this.IsIcueRunning) ? "true" : "false";
                browser?.ExecuteScriptAsync($"window.deviceConnect = 'true'; window.icueOpend = {icueOpend_str}; window.refreshView();");
            }
            else
            {
                string deviceConnect_str = (this.IsDeviceConnect && this.IsReadVersion) ? "true" : "false";
                string icueOpend_str = (this.IsIcueRunning) ? "true" : "false";
                browser?.ExecuteScriptAsync($"window.deviceConnect = {deviceConnect_str}; window.icueOpend = {icueOpend_str}; window.refreshView();");
            }
        }

        #region frame
        /// <summary>
        /// Starts the system sizing loop for one window edge, using the Win32 edge codes 1 to 8 in
        /// the low bits of SC_SIZE; capture is released first so Windows can take the mouse.
        /// Example: bottom-right sends 0xF008, and an unknown direction sends plain SC_SIZE.
        /// </summary>
        public void ResizeWindow(string direction)
        {
            int WM_SYSCOMMAND = 0x0112;

            ReleaseCapture();
            int size = SC_SIZE;
            if (direction == "left")
                size = SC_SIZE | 0x0001;
            else if (direction == "right")
                size = SC_SIZE | 0x0002;
            else if (direction == "top")
                size = SC_SIZE | 0x0003;
            else if (direction == "top-left")
                size = SC_SIZE | 0x0004;
            else if (direction == "top-right")
                size = SC_SIZE | 0x0005;
            else if (direction == "bottom")
                size = SC_SIZE | 0x0006;
            else if (direction == "bottom-left")
                size = SC_SIZE | 0x0007;
            else if (direction == "bottom-right")
                size = SC_SIZE | 0x0008;
            SendMessage(this.Handle, WM_SYSCOMMAND, size, 0);
        }
        #endregion

        /// <summary>
        /// Sends a left-button-down on the caption area, so Windows starts a normal window drag.
        /// </summary>
        public void MoveWindow()
        {
            int WM_NCLBUTTONDOWN = 0xA1;
            int HTCAPTION = 0x2;
            ReleaseCapture();
            SendMessage(this.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        }

        #region button
        /// <summary>
        /// Maps min, max and close to window states and mirrors the result to the page; max toggles
        /// between maximized and normal.
        /// </summary>
        public void SetWindowState(string state)
        {
            if (state == "min")
            {
                this.WindowState = FormWindowState.Minimized;
                browser?.ExecuteScriptAsync($"setFormState('min')");
            }
            if (state == "max")
            {
                if (this.WindowState == FormWindowState.Maximized)
                {
                    this.WindowState = FormWindowState.Normal;
                    browser?.ExecuteScriptAsync($"setFormState('normal')");
                }
                else
                {
                    this.WindowState = FormWindowState.Maximized;
                    browser?.ExecuteScriptAsync($"setFormState('max')");
                }
            }
            if (state == "close")
            {
                this.Close();
            }
        }
        #endregion

        /// <summary>
        /// Toggles between maximized and normal; a minimized window is left as it is.
        /// </summary>
        public void TitleDblClick()
        {
            if (this.WindowState == FormWindowState.Maximized)
            {
                this.WindowState = FormWindowState.Normal;
            }
            else if (this.WindowState == FormWindowState.Normal)
            {
                this.WindowState = FormWindowState.Maximized;
            }
        }

        /// <summary>
        /// Once the page has loaded, mirrors every state change to the page, including those made
        /// by Windows, and swaps the maximize button image.
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            if (this.isBrowserInit)
            {
                if (this.WindowState == FormWindowState.Maximized)
                {
                    browser?.ExecuteScriptAsync($"setFormState('max')");
                    browser.ExecuteScriptAsync($"document.getElementById('imgMax').src = '{BitmapToBase64(Properties.Resources.btn_max2)}'");
                }
                else if (this.WindowState == FormWindowState.Minimized)
                {
                    browser?.ExecuteScriptAsync($"setFormState('min')");
                }
                else if (this.WindowState == FormWindowState.Normal)
                {
                    browser?.ExecuteScriptAsync($"setFormState('normal')");
                    browser.ExecuteScriptAsync($"document.getElementById('imgMax').src = '{BitmapToBase64(Properties.Resources.btn_max)}'");
                }
            }
        }

        /// <summary>
        /// Bits: 0 is STM, 1 is RTD, 2 is touch. Example: STM and touch give 1 | 4 = 5, and
        /// GetBit(5, 1) is 0.
        /// </summary>
        private int SetBit(int value, int bitPosition)
        {
            return value | (1 << bitPosition);
        }

        private int GetBit(int value, int bitPosition)
        {
            return (value >> bitPosition) & 1;
        }

        /// <summary>
        /// The upgrade plan bitmask built by UpdateFirmware; every progress formula and every
        /// next-step choice reads it.
        /// </summary>
        private int upgradeType = 0;

        /// <summary>
        /// True while an STM or RTD flash runs and cleared at progress 100; a disconnect while it
        /// is set is reported as failure.
        /// </summary>
        private bool isUpdating = false;
        /// <summary>
        /// Set when the normal device reappears during an RTD update, so the 8-second follow-up
        /// skips its own version query.
        /// </summary>
        private bool IsReboot = false;
        /// <summary>
        /// These mark that STM or RTD was flashed in this run; when CheckVersion then finds nothing
        /// newer, the serial is rewritten before success.
        /// </summary>
        private bool isUpdateStm = false;
        private bool isUpdateRtd = false;
        private bool isUpdateTouch = false;

        private System.ComponentModel.IContainer components;
        private CefSharp.WinForms.ChromiumWebBrowser browser;

        /// <summary>
        /// Entry point for an update: marks the button state on the page when something is newer,
        /// rebuilds upgradeType from the latest CheckVersion flags and starts the first part. It
        /// uses the flags as they stand, so CheckVersion must have run first.
        /// </summary>
        public void UpdateFirmware()
        {
            Debug.WriteLine($"=========>Start Upgrade！");
            if (StmNewVersion || RtdNewVersion || TouchNewVersion)
            {
                browser.ExecuteScriptAsync($"document.getElementById('btnOk').value = '2'; window.refreshView();");
            }
            upgradeType = 0;
            if (StmNewVersion)
            {
                upgradeType = SetBit(upgradeType, 0);
            }
            if (RtdNewVersion)
            {
                upgradeType = SetBit(upgradeType, 1);
            }
            if (TouchNewVersion)
            {
                upgradeType = SetBit(upgradeType, 2);
            }
            ExecUpdateFirmware();
        }

        /// <summary>
        /// Starts only the first chosen part, in the order STM, touch, RTD; later parts start from
        /// CheckVersion after the device reports back. If nothing is chosen, the page gets
        /// success1.
        /// </summary>
        private void ExecUpdateFirmware()
        {
            Task.Run(async () =>
            {
                if (GetBit(upgradeType, 0) == 1) //Stm
                {
                    isUpdateStm = true;
                    // If the device is already in boot mode it flashes at once; otherwise it asks
                    // the normal device to reboot into boot mode, and BootCallback starts the
                    // flash when the boot device appears.
                    if (boot.IsConnected)
                    {
                        if (stmBin is not null)
                        {
                            isUpdating = true;
                            boot.BootUpgrade(stmBin);
                        }
                        else
                        {
                            browser.ExecuteScriptAsync($"setUpdateState('fail')");
                        }
                    }
                    else
                    {
                        this.device?.OpenBoot();
                    }
                }
                else if (GetBit(upgradeType, 2) == 1) //Touch
                {
                    // The same IAP sequence as in CheckVersion: one shared budget of 3 entry
                    // attempts, then up to 3 rescans 3 seconds apart.
                    int retry = 3;
                    int retCount = XLIAPApi.ScanRunDevices();
                    Debug.WriteLine($"===> ScanRunDevices:{retCount}");
                    int ret = 0;
                    for (int i = 0; i < retCount; i++)
                    {
                        string version = XLIAPApi.GetFwVersion(i);
                        do
                        {
                            ret = XLIAPApi.EnterIAPMode(i);
                            Debug.WriteLine($"===> EnterIAPMode:{i} {ret}");
                            retry--;
                        }
                        while (ret <= 0 && retry > 0);
                    }
                    await Task.Delay(300);
                    retry = 3;
                    ret = 0;
                    do
                    {
                        await Task.Delay(3000);
                        retCount = XLIAPApi.ScanIAPDevices();
                        Debug.WriteLine($"===> ScanIAPDevices:{retCount}");
                        retry--;
                    }
                    while (retCount <= 0 && retry > 0);
                    if (retCount > 0)
                    {
                        isUpdateTouch = true;
                        for (int i = 0; i < retCount; i++)
                        {
                            ret = XLIAPApi.DeviceFwUpgrade(i, this.tempFilePath, TouchProgress);
                            if (ret != 0)
                            {
                                browser.ExecuteScriptAsync($"setUpdateState('fail')");
                            }
                        }
                    }
                    else
                    {
                        browser.ExecuteScriptAsync($"setUpdateState('fail')");
                    }
                }
                else if (GetBit(upgradeType, 1) == 1) //Rtd
                {
                    // isUpdating makes a disconnect before progress 100 count as failure.
                    if (rtdBin is not null)
                    {
                        this.IsReboot = false;
                        isUpdateRtd = true;
                        isUpdating = true;
                        this.device?.FlashUpgrade(rtdBin);
                    }
                    else
                    {
                        browser.ExecuteScriptAsync($"setUpdateState('fail')");
                    }

                }
                else
                {
                    browser.ExecuteScriptAsync($"setUpdateState('success1')");
                }
            });
        }

        // install touch dll
        private async Task installTouchDll()
        {
            // The driver is installed only when neither its service key nor its driver package is
            // found; the setup runs silently with elevation, and its exit is awaited.
            if (!checkTouchInstall())
            {
                Console.WriteLine("Install Touch Dll");
                await unZipDll();
                string path = Path.Combine(Path.GetTempPath(), "DRIVER\\SETUP.EXE");
                if (File.Exists(path))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = path;
                    startInfo.Arguments = "/S";
                    startInfo.Verb = "runas";
                    startInfo.UseShellExecute = true;
                    startInfo.CreateNoWindow = true;
                    using (Process proc = Process.Start(startInfo))
                    {
                        proc.WaitForExit();
                    }
                }
            }
        }

        /// <summary>
        /// Checks the service key first and falls back to searching the driver store listing.
        /// </summary>
        private bool checkTouchInstall()
        {
            string registryPath = @"SYSTEM\CurrentControlSet\Services\CH375_A64";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                if (key != null)
                {
                    return true;
                }
            }

            return IsDriverInStore("ch375wdm.inf");
        }

        /// <summary>
        /// Runs pnputil /enum-drivers and looks for the INF name anywhere in its output; any
        /// failure to start or read returns false.
        /// </summary>
        private bool IsDriverInStore(string infName)
        {
            try
            {
                // 运行 pnputil 查看驱动（需要管理员权限）
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "pnputil.exe",
                    Arguments = "/enum-drivers",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process proc = Process.Start(psi))
                {
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    return output.Contains(infName);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error checking driver store: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the embedded zip to the temp folder, empties the DRIVER and LIB folders there,
        /// then extracts into the temp folder, since ZipFile.ExtractToDirectory throws when a
        /// target file already exists.
        /// </summary>
        private async Task unZipDll()
        {
            var zipPath = "Coruscant_FW_Update.CH372DRV.zip";
            byte[] resource;
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(zipPath))
            {
                resource = new byte[manifestResourceStream.Length];
                manifestResourceStream.Read(resource, 0, resource.Length);
            }
            var tempZipPath = Path.Combine(Path.GetTempPath(), "CH372DRV.zip");
            File.WriteAllBytes(tempZipPath, resource);
            await Task.Delay(100);

            string driverDir = Path.Combine(Path.GetTempPath(), "DRIVER");
            string libDir = Path.Combine(Path.GetTempPath(), "LIB");
            DeleteDirectoryContents(driverDir);
            DeleteDirectoryContents(libDir);
            await Task.Delay(100);
            ZipFile.ExtractToDirectory(tempZipPath, Path.GetTempPath());
            await Task.Delay(100);
        }

        /// <summary>
        /// Deletes files and subfolders but keeps the folder itself; the first error stops the work
        /// and is only logged, and a missing folder is logged and ignored.
        /// </summary>
        static void DeleteDirectoryContents(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
            {
                try
                {
                    DirectoryInfo directory = new DirectoryInfo(directoryPath);
                    var files = directory.GetFiles();
                    var directories = directory.GetDirectories();
                    foreach (var file in files)
                    {
                        file.Delete();
                    }
                    foreach (var dir in directories)
                    {
                        DeleteDirectoryContents(dir.FullName);
                        dir.Delete(true);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error deleting directory contents: " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("Directory does not exist.");
            }
        }

        /// <summary>
        /// Disposes designer components before the base form's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: the browser fills the client area, and the form starts with Opacity 0
        /// until the page has loaded.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.browser = new CefSharp.WinForms.ChromiumWebBrowser();
            this.SuspendLayout();
            // 
            // browser
            // 
            this.browser.ActivateBrowserOnCreation = false;
            this.browser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browser.Location = new System.Drawing.Point(0, 0);
            this.browser.Name = "browser";
            this.browser.Size = new System.Drawing.Size(920, 604);
            this.browser.TabIndex = 1;
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(920, 604);
            this.Controls.Add(this.browser);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MinimumSize = new System.Drawing.Size(920, 604);
            this.Name = "MainForm";
            this.Opacity = 0D;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "XENEON EDGE Firmware Updater";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.ResumeLayout(false);

        }
    }
}
