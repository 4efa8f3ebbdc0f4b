// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: no page is rendered and no JavaScript runs.
// Load asks the registered scheme handler for the page; each script the program executes is printed
// on standard output, one line each, with data: URLs cut short. The page's calls into bound objects
// are read from standard input instead, one a line, such as bridge.setWindowState('max').
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    /// <summary>
    /// Unlike the real control, this stub acts as its own frame and request, passing itself to the
    /// scheme handler and to FrameLoadEnd.
    /// </summary>
    public class ChromiumWebBrowser : Control, IFrame, IRequest
    {
        private bool listening;

        public bool ActivateBrowserOnCreation { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public string Url { get; private set; }

#pragma warning disable CS0067 // no page runs, so the page writes no console message
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
#pragma warning restore CS0067
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public void Load(string url)
        {
            Url = url;
            // Both load events fire synchronously on the caller's thread before Load returns,
            // whereas CefSharp raises them later on its own threads.
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs { Url = url });
            CefCustomScheme scheme = Cef.Schemes.FirstOrDefault(s => url.StartsWith(s.SchemeName + "://"));
            ResourceHandler handler = scheme?.SchemeHandlerFactory.Create(null, this, scheme.SchemeName, this) as ResourceHandler;
            if (handler == null || handler.ProcessRequestAsync(this, null) == CefReturnValue.Cancel || handler.Stream == null)
            {
                LoadError?.Invoke(this, new LoadErrorEventArgs { ErrorText = scheme == null ? "ERR_UNKNOWN_URL_SCHEME" : "ERR_FILE_NOT_FOUND" });
                return;
            }
            // The page stream is disposed unread, because nothing is rendered.
            handler.Stream.Dispose();
            if (!listening)
            {
                listening = true;
                TextReader input = Console.In;
                new Thread(() => { for (string line; (line = input.ReadLine()) != null;) CallBoundObject(line); }) { IsBackground = true }.Start();
            }
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Url = url, Frame = this });
        }

        public void ExecuteScriptAsync(string script)
        {
            if (!IsDisposed)
            {
                Console.WriteLine(Regex.Replace(Regex.Replace(script, @"(data:[^,]*,[^']{8})[^']*", "$1..."), @"\s*[\r\n]+\s*", " "));
            }
        }

        public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1)
        {
            ExecuteScriptAsync(code);
        }

        // bridge.updateFirmware() calls the object registered as "bridge", by CefSharp's camelCase name
        private void CallBoundObject(string line)
        {
            Match call = Regex.Match(line, @"^\s*(\w+)\.(\w+)\((.*)\);?\s*$");
            object[] args = Regex.Matches(call.Groups[3].Value, @"'([^']*)'|""([^""]*)""").Cast<Match>()
                .Select(m => (object)(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)).ToArray();
            JavascriptObjectRepository.Objects.TryGetValue(call.Groups[1].Value, out object target);
            MethodInfo method = target?.GetType().GetMethods().FirstOrDefault(m => m.GetParameters().Length == args.Length
                && char.ToLowerInvariant(m.Name[0]) + m.Name.Substring(1) == call.Groups[2].Value);
            try
            {
                if (!call.Success || method == null)
                {
                    throw new MissingMethodException(line.Trim() + " is not a function");
                }
                // Only quoted strings are passed as arguments, so a bound method that takes
                // numbers or booleans fails here, whereas CefSharp converts those JavaScript
                // values.
                method.Invoke(target, args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Uncaught " + (ex.InnerException ?? ex).Message);
            }
        }
    }
}
