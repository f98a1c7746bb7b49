/*
 * Turns a list of message headers into a flat, display-ordered list of thread items. Build makes
 * one Node per header and indexes the nodes by Message-ID. It then links each node to the parent
 * that FindParent picks, unless that link would close a loop. Next, ComputeThreadMeta runs once
 * per root to sort children and total each thread's size and newest date. The roots are then
 * ordered by that date, and Flatten emits every thread depth-first with its depth. All state lives
 * in locals created by each Build call.
 */
using System.Collections.Generic;
using System.Linq;

using fa;

using static fa.fx;

using SB = System.Text.StringBuilder;

#nullable enable
#pragma warning disable RCS0056, RCS1181, RCS1214, RCS1257, IDE0008, IDE0032, IDE0034, IDE0040, IDE0041, IDE0044, IDE0045, IDE0046, IDE0047, IDE0049, IDE0051, IDE0052, IDE0066, IDE0090, IDE0130, RCS1037, CS1591, CA1816, IDE0058, CA1822, SA1400, SA1204, CA1725, IDE0305, CA1847, CA2263, RCS1077, WpfAnalyzer

namespace Caldabex.Core
{
    /// <summary>
    /// Builds mail threads from message headers using In-Reply-To and References.
    /// </summary>
    public static class Threader
    {
        public static System.Collections.Generic.List<ThreadItem> Build(
            System.Collections.Generic.IReadOnlyList<MessageHeader> headers, bool newestFirst = true)
        {
            var nodes = new System.Collections.Generic.List<Node>(headers.Count);
            var byId = new System.Collections.Generic.Dictionary<string, Node>(headers.Count, System.StringComparer.Ordinal);
            foreach (var h in headers)
            {
                var n = new Node(h);
                nodes.Add(n);
                if (h.MessageId.Length > 0)
                {
                    // TryAdd keeps the first header with a given id. Later duplicates still become
                    // nodes but can never be chosen as parents, and headers with an empty id are
                    // never indexed.
                    byId.TryAdd(h.MessageId, n);
                }
            }

            foreach (var n in nodes)
            {
                var parent = FindParent(n, byId);
                if (parent is not null)
                {
                    var cycle = false;
                    // Walks up from the candidate parent. If n is among its ancestors, linking
                    // would form a loop (for example, B is already under A and A now names B), so
                    // n is left unlinked and ends up a root.
                    for (var a = parent; a is not null; a = a.Parent)
                    {
                        if (ReferenceEquals(a, n))
                        {
                            cycle = true;
                            break;
                        }
                    }
                    if (!cycle)
                    {
                        n.Parent = parent;
                        parent.Children.Add(n);
                    }
                }
            }

            // Roots include nodes whose referenced ids are absent from the input and nodes skipped
            // by the cycle check.
            var roots = nodes.Where(static n => n.Parent is null).ToList();

            foreach (var root in roots)
            {
                ComputeThreadMeta(root);
            }

            // Orders roots by the newest date anywhere in each thread, which is only known after
            // ComputeThreadMeta has run.
            roots.Sort((a, b) => newestFirst ? b.LatestDate.CompareTo(a.LatestDate) : a.LatestDate.CompareTo(b.LatestDate));

            var result = new System.Collections.Generic.List<ThreadItem>(headers.Count);
            foreach (var r in roots)
            {
                // The root's Size is passed through so every item of a thread carries the thread's
                // total message count.
                Flatten(r, 0, r.Size, result);
            }

            return result;
        }

        /// <summary>
        /// Size starts at 1 for the node itself, and LatestDate starts at its own Date.
        /// ComputeThreadMeta raises both to cover the whole subtree.
        /// </summary>
        private sealed class Node
        {
            public readonly MessageHeader Header;
            public Node? Parent;
            public readonly System.Collections.Generic.List<Node> Children = new();
            public System.DateTimeOffset LatestDate;
            public int Size = 1;

            public Node(MessageHeader h)
            {
                Header = h;
                LatestDate = h.Date;
            }
        }

        private static Node? FindParent(Node n, System.Collections.Generic.Dictionary<string, Node> byId)
        {
            var h = n.Header;
            // In-Reply-To wins when it names a known message other than n itself.
            if (h.InReplyTo.Length > 0 && byId.TryGetValue(h.InReplyTo, out var p) && !ReferenceEquals(p, n))
            {
                return p;
            }

            if (h.References.Length == 0)
            {
                return null;
            }

            // Splits References on single spaces only and tries ids from last to first, so the
            // last known id wins. For example, with "<a> <b> <c>" where only <a> and <b> are
            // known, the parent is <b>.
            var ids = h.References.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            for (var i = ids.Length - 1; i >= 0; i--)
            {
                if (byId.TryGetValue(ids[i], out p) && !ReferenceEquals(p, n))
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>Iterative post-order: sort children oldest-first and aggregate subtree Size and LatestDate.</summary>
        private static void ComputeThreadMeta(Node root)
        {
            var order = new System.Collections.Generic.List<Node>();
            var stack = new System.Collections.Generic.Stack<Node>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                // Records nodes in pre-order. Walking this list backwards then visits every child
                // before its parent.
                order.Add(n);
                foreach (var c in n.Children)
                {
                    stack.Push(c);
                }
            }

            for (var i = order.Count - 1; i >= 0; i--)
            {
                var n = order[i];
                // Siblings are ordered by their own Date, not by their subtree's LatestDate.
                n.Children.Sort(static (a, b) => a.Header.Date.CompareTo(b.Header.Date));
                if (n.Parent is not null)
                {
                    // The child's totals are final at this point. For a chain R→C→G, the order is
                    // R, C, G, so G adds 1 to C (making 2) and then C adds 2 to R (making 3).
                    n.Parent.Size += n.Size;
                    if (n.LatestDate > n.Parent.LatestDate)
                    {
                        n.Parent.LatestDate = n.LatestDate;
                    }
                }
            }
        }

        /// <summary>Pre-order depth-first flatten, iterative so very deep chains don't overflow the stack.</summary>
        private static void Flatten(Node root, int depth, int threadSize, System.Collections.Generic.List<ThreadItem> result)
        {
            var stack = new System.Collections.Generic.Stack<(Node Node, int Depth)>();
            stack.Push((root, depth));
            while (stack.Count > 0)
            {
                var (node, d) = stack.Pop();
                result.Add(new ThreadItem(node.Header, d, threadSize));
                // Pushes children in reverse so the oldest child is popped, and emitted, first.
                for (var i = node.Children.Count - 1; i >= 0; i--)
                {
                    stack.Push((node.Children[i], d + 1));
                }
            }
        }
    }
}
