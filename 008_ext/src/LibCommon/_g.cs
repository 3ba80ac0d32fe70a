/*
 * Helpers for culture-independent formatting and for handing managed buffers to native code.
 * InvokeStringBuffer builds a zero-terminated UTF-8 copy and passes it through InvokeBuffer, which
 * pins it for the call; ExtractNativeString reads UTF-8 text back from a native pointer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Ralsavel.Internal.LibCommon
{
    /// <summary>
    /// Formatting, joining and native buffer helpers.
    /// </summary>
    public static class _g
    {
        public static string W(string format, params object[] args)
        {
            // Invariant culture keeps numbers and dates the same whatever the machine's culture.
            return String.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string J<T>(this IEnumerable<T> items, string separator)
        {
            return String.Join(separator, items);
        }

        public static string TrimTypeName(Type t)
        {
            var name = t.Name;
            var tick = name.IndexOf('`');
            // Cuts the generic arity suffix: List`1 gives List.
            return tick < 0 ? name : name.Substring(0, tick);
        }

        /// <summary>
        /// Pins the buffer and passes its address and capacity.
        /// </summary>
        public static T InvokeBuffer<T>(byte[] buf, Func<IntPtr, ulong, T> f)
        {
            // Pinned so the collector cannot move the array while native code holds its address.
            // The address is valid only inside f, and the handle is freed even if f throws.
            var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                return f(h.AddrOfPinnedObject(), (ulong)buf.Length);
            }
            finally
            {
                h.Free();
            }
        }

        public static void InvokeBuffer(byte[] buf, Action<IntPtr, ulong> f)
        {
            InvokeBuffer(buf, (p, len) => { f(p, len); return true; });
        }

        /// <summary>
        /// Passes the string as a zero-terminated UTF-8 buffer and its length in bytes (without the terminator).
        /// </summary>
        public static T InvokeStringBuffer<T>(string s, Func<IntPtr, ulong, T> f)
        {
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            var buf = new byte[bytes.Length + 1];
            Buffer.BlockCopy(bytes, 0, buf, 0, bytes.Length);
            // The buffer has one extra zero byte, but f gets the text's length: "abc" gives a
            // 4-byte buffer and length 3.
            return InvokeBuffer(buf, (p, len) => f(p, (ulong)bytes.Length));
        }

        public static void InvokeStringBuffer(string s, Action<IntPtr, ulong> f)
        {
            InvokeStringBuffer(s, (p, len) => { f(p, len); return true; });
        }

        public static string ExtractNativeString(IntPtr p, int len)
        {
            if (p == IntPtr.Zero || len <= 0)
                return "";
            var bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            // Stops at the first zero byte within len: 8 bytes holding "ab" and then a zero give
            // "ab".
            var end = Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, end < 0 ? len : end);
        }
    }
}
