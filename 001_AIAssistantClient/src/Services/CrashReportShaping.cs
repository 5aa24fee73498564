/*
 * Shapes crash-report content so that building the report does not add a second failure. TrimStack
 * keeps the head and tail of a long stack around a banner that counts the dropped characters.
 * FontFileSnapshot turns the presence and size of expected font files into one line and returns a
 * placeholder string on error. ReentryGate is a one-shot flag that lets only the first caller,
 * across threads, go on to write a report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace AIAssistantClient.Services
{
    /// <summary>
    /// 崩溃报告的纯整形逻辑（从 <see cref="CrashReporter"/> 里拆出来）。
    /// <para>不能让报告变成下一个异常 —— 每个输入都可能是坏的（字符串 null、字体文件没有），
    ///    而调用方是崩溃路径，一个二次异常会把触发崩溃的那一个（可能更要紧）压掉。
    ///    所以每一条都宁可给占位串也不往外抛。</para>
    /// <para>这里只放纯函数和小状态对象，不碰 WPF / Application / Dispatcher。</para>
    /// </summary>
    public static class CrashReportShaping
    {
        /// <summary>正文里保留栈的字符上限。</summary>
        public const int StackLimit = 4000;

        /// <summary>
        /// The {0} slot receives the omitted character count. The surrounding newlines put the
        /// banner on its own line inside the stack.
        /// </summary>
        private const string Omitted = "\n... [中间省略 {0} 字符] ...\n";

        /// <summary>保留首尾、省略中间：首部占预算的三分之二，给出异常类型和最先的几帧，
        /// 末尾留下其余三分之一。</summary>
        public static string TrimStack(string? stack, int limit = StackLimit)
        {
            // Null or short-enough stacks come back unchanged; a null stack is returned as null.
            if (stack is null || stack.Length <= limit) return stack!;

            // 预算按七位数省略量的横幅撑开，拼出来的结果才不会顶过 limit。
            var marker = string.Format(Omitted, "0000000");
            // Example: the banner with seven digits is 27 characters, so limit 4000 gives content
            // 3973, head 2648 and tail 1325. A 10000-character stack drops 6027 characters, and
            // the result is 3997 characters long. If limit is below 27, content is 0 and only the
            // banner remains.
            var content = Math.Max(0, limit - marker.Length);
            var head = content * 2 / 3;
            var tail = content - head;
            var omitted = stack.Length - head - tail;
            return stack[..head] + string.Format(Omitted, omitted) + stack[^tail..];
        }

        /// <summary>把期望内嵌的字体文件的"在不在、多大"拍成一行，供崩溃报告随身带走。
        /// 字体加载失败的报告如果不自带字体目录的实况，就只剩纯猜。</summary>
        /// <param name="fontsDir">字体目录。</param>
        /// <param name="expectedFiles">期望存在的文件名。</param>
        public static string FontFileSnapshot(string fontsDir, IEnumerable<string> expectedFiles)
        {
            // The outer catch covers failures outside the per-file loop, such as enumerating a
            // null expectedFiles sequence. Typical output is "a.ttf=123 b.ttf=MISSING".
            try
            {
                if (!Directory.Exists(fontsDir)) return $"dir=MISSING({fontsDir})";
                var parts = new List<string>();
                foreach (var file in expectedFiles)
                {
                    // Each file has its own try, so one bad name records ERR(type) and the
                    // remaining files are still reported.
                    try
                    {
                        var info = new FileInfo(Path.Combine(fontsDir, file));
                        parts.Add(info.Exists ? $"{file}={info.Length}" : $"{file}=MISSING");
                    }
                    catch (Exception e) { parts.Add($"{file}=ERR({e.GetType().Name})"); }
                }
                return string.Join(" ", parts);
            }
            catch (Exception e)
            {
                return "snapshot_failed(" + e.GetType().Name + ")";
            }
        }

        /// <summary>
        /// 单次报告的原子闸门：第一次 <see cref="TryEnter"/> 返回 true，之后都返回 false，
        /// 两个线程并发撞进来也只有一个能写报告。
        /// 纯状态机，不碰 IO。
        /// </summary>
        public sealed class ReentryGate
        {
            private int _entered;

            /// <summary>
            /// Exchange writes 1 and returns the previous value atomically. Only the caller that
            /// saw 0 gets true, and the gate never reopens.
            /// </summary>
            public bool TryEnter() => Interlocked.Exchange(ref _entered, 1) == 0;
        }
    }
}
