/*
 * Gives CefSharp a new HtmlResourceSchemeHandler for each request, ignoring the browser, frame,
 * scheme name and request passed in.
 */
using CefSharp;

namespace Coruscant_FW_Update
{
    /// <summary>
    /// corsairhtml 协议的处理工厂：每个请求创建一个 HtmlResourceSchemeHandler。
    /// </summary>
    public class HtmlResourceHandlerFactory : ISchemeHandlerFactory
    {
        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            return new HtmlResourceSchemeHandler();
        }
    }
}
