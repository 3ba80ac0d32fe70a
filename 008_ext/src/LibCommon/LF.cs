/*
 * Builds log text that starts with the calling method as Type.Method, found by walking the stack.
 * CFunction carries that name alone, and Fmt carries the name joined by ": " with a text and
 * values.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Ralsavel.Internal.LibCommon
{
    /// <summary>
    /// Log-message helpers: the calling function's name, with an optional text and values.
    /// </summary>
    public static class LF
    {
        public class CFunction
        {
            public string Name { get; }
            public CFunction(string name) { Name = name; }
            public override string ToString() => Name;
        }

        public class Fmt
        {
            private readonly string _text;
            public Fmt(string text) { _text = text; }
            public override string ToString() => _text;
            public static explicit operator string(Fmt f) => f?._text;
        }

        public static CFunction Func
        {
            // Caller skips a fixed two frames, so the LF member must stay a real frame; if it were
            // inlined, frame 2 would be a method further up.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return new CFunction(Caller()); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Fmt Func_(string text, string format = null, params object[] args)
        {
            var values = args == null ? "" : String.Join(", ", args.Select(x => x?.ToString() ?? "null"));
            // Example from Db.Read: Func_("load", "{0} rows", 5) gives "Db.Read: load: 5 rows";
            // without a format it gives "Db.Read: load: 5". Empty parts are dropped.
            var message = format != null && args != null ? _g.W(format, args) : values;
            var parts = new[] { Caller(), text, message }.Where(x => !String.IsNullOrEmpty(x));
            return new Fmt(String.Join(": ", parts));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Fmt Ex_(Exception e)
        {
            return new Fmt(_g.W("{0}: {1}", Caller(), e));
        }

        // frame 0: Caller, 1: the LF member, 2: its caller
        private static string Caller()
        {
            var m = new StackFrame(2, false).GetMethod();
            // Only the short type name is used; "?" is returned when no method is found.
            return m == null ? "?" : _g.W("{0}.{1}", m.DeclaringType?.Name, m.Name);
        }
    }
}
