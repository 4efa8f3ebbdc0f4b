/*
 * Serves files embedded in this assembly under names prefixed Coruscant_FW_Update.html., either as
 * CefSharp responses or as UTF-8 strings.
 */
using CefSharp;
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Coruscant_FW_Update
{
    /// <summary>
    /// 从嵌入资源（html 目录）中读取 URL 路径所指的文件，例如 corsairhtml://local/index.html。
    /// </summary>
    public class HtmlResourceSchemeHandler : ResourceHandler
    {
        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            string fileName = Path.GetFileName(new Uri(request.Url).AbsolutePath);
            Stream stream = OpenEmbeddedHtml(fileName);
            if (stream == null)
            {
                // A missing resource gives a null stream, and the request is cancelled instead of
                // being served empty.
                return CefReturnValue.Cancel;
            }
            this.Stream = stream;
            this.MimeType = Cef.GetMimeType(Path.GetExtension(fileName));
            return CefReturnValue.Continue;
        }

        public static string ReadEmbeddedHtml(string fileName)
        {
            using (StreamReader reader = new StreamReader(OpenEmbeddedHtml(fileName), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static Stream OpenEmbeddedHtml(string fileName)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("Coruscant_FW_Update.html." + fileName);
        }
    }
}
