// Stand-in for CefSharp (not served by NuGet; its Chromium runs on Windows only), with only the
// members that the program uses. Cef keeps the schemes registered at Initialize, for ChromiumWebBrowser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace CefSharp
{
    public static class Cef
    {
        internal static readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();

        /// <summary>
        /// This stub only records the registered schemes and always returns true, whereas CefSharp
        /// starts Chromium here and can return false.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            Schemes.AddRange(settings.Schemes);
            return true;
        }

        public static void Shutdown()
        {
            // Only the recorded schemes are forgotten here, as no Chromium process is running.
            Schemes.Clear();
        }

        public static string GetMimeType(string extension)
        {
            // An unknown extension gives application/octet-stream here, whereas CefSharp's
            // GetMimeType returns an empty string.
            return MimeMapping.GetMimeMapping("file" + extension);
        }
    }

    public class CefSettings
    {
        internal readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();

        public string BrowserSubprocessPath { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        public void RegisterScheme(CefCustomScheme scheme)
        {
            Schemes.Add(scheme);
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
        public bool IsCorsEnabled { get; set; }
    }

    public static class CefSharpSettings
    {
        public static bool ConcurrentTaskExecution { get; set; }
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public interface IResourceHandler { }
    public interface IBrowser { }
    public interface ICallback { }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IFrame
    {
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
    }

    public enum CefReturnValue { Cancel, Continue, ContinueAsync }

    public class ResourceHandler : IResourceHandler
    {
        public Stream Stream { get; set; }
        public string MimeType { get; set; }

        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            return CefReturnValue.Cancel;
        }
    }

    public class BindingOptions { }

    public class JavascriptObjectRepository
    {
        internal readonly Dictionary<string, object> Objects = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            Objects[name] = objectToBind;
        }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string Message { get; set; }
        public int Line { get; set; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public string ErrorText { get; set; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public string Url { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public string Url { get; set; }
        public IFrame Frame { get; set; }
    }
}
