using System.Runtime.CompilerServices;
using System.Text;

namespace Caldabex.Core;

// 启动时注册 System.Text.Encoding.CodePages，让 MimeKit 能按 Content-Type 里声明的 charset 正确解码
// GBK / GB2312 / Big5 这类不属于 Unicode 的编码（中文邮件常用）。
internal static class AppInit
{
    /// <summary>
    /// A module initializer runs before any code in this assembly, so the provider is registered
    /// before the first message is parsed.
    /// </summary>
    [ModuleInitializer]
    internal static void Setup()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
