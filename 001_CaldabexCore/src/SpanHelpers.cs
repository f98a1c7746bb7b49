/*
 * Reinterprets memory in place, with no copying: one helper views a value of one type as a
 * read-only span of another element type, and the other returns a writable reference to the
 * element at an offset in such a reinterpreted view.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.XPath;
using MimeKit;
using fa;
using static fa.fx;
using SB = System.Text.StringBuilder;





#pragma warning disable RCS0056, RCS1181, RCS1214, RCS1257, IDE0008, IDE0032, IDE0034, IDE0040, IDE0041, IDE0044, IDE0045, IDE0046, IDE0047, IDE0049, IDE0051, IDE0052, IDE0058, IDE0066, IDE0090, IDE0130, CA1065, RCS1037, CS1591, IDE0060, CA1869, CA1859, CA1860, CA1854, IDE0254, CA1822, IDE0011, IDE0056, IDE0059, CA1815, IDE0028, CA1513, CA1845, CA1846, IDE0062, CA2014, IDE0010, RCS1194, RCS1213, IDE0036, CA1707, CA1810, IDE0300, CA1861, IDE0032, IDE0034, IDE0014, IDE0300, IDE0306, IDE0305
#pragma warning disable SA1107, SA1204, CA1725



namespace Caldabex.Core
{
    /// <summary>
    /// Neither method checks bounds or type layout, so the caller must keep length or offset,
    /// counted in TTo elements, inside the storage that starts at buffer or source. Unsafe.AsRef
    /// only drops the read-only qualifier from the in parameter so that Unsafe.As can retype it.
    /// </summary>
    internal sealed class SpanHelpers { internal static ReadOnlySpan<TTo> CreateSpan<TFrom, TTo>(in TFrom buffer, int length) { return MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length); } internal static ref TTo ElementAt<TFrom, TTo>(ref TFrom source, int offset) { return ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref source), offset); } }
}
