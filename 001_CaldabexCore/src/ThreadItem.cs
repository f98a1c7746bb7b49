using System.Text;

using fa;

using static fa.fx;

using SB = System.Text.StringBuilder;

#nullable enable
#pragma warning disable RCS0056, RCS1181, RCS1214, RCS1257, IDE0008, IDE0032, IDE0034, IDE0040, IDE0041, IDE0044, IDE0045, IDE0046, IDE0047, IDE0049, IDE0051, IDE0052, IDE0066, IDE0090, IDE0130, RCS1037, CS1591, CA1816, IDE0058, CA1822, SA1400, SA1204, CA1725, IDE0305, CA1847, CA2263, RCS1077, WpfAnalyzer

namespace Caldabex.Core
{
    /// <summary>Message plus its thread depth and thread-size, for indented display.</summary>
    public sealed record ThreadItem(MessageHeader Header, int Depth, int ThreadSize);
}
