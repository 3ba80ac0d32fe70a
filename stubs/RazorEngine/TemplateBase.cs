// Stand-in for the RazorEngine package (not served): RazorEngine.Templating.TemplateBase<T>, the base class of the
// compiled templates, with HelperResult (@helper, RenderSection) and RazorEngine.Text.RawString (@Raw). Written from
// what System.Web.Razor's generated code and the views call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using RazorEngine.Text;

namespace RazorEngine.Text
{
    /// <summary>Text written as it is, not HTML-encoded</summary>
    public class RawString
    {
        private readonly string _value;

        public RawString(string value)
        {
            _value = value;
        }

        public override string ToString() => _value;
    }
}

namespace RazorEngine.Templating
{
    /// <summary>Output of a @helper, an inline template or a section: written raw where it is used</summary>
    public class HelperResult
    {
        private readonly Action<TextWriter> _write;

        public HelperResult(Action<TextWriter> write)
        {
            _write = write;
        }

        public void WriteTo(TextWriter writer) => _write(writer);

        public override string ToString()
        {
            var writer = new StringWriter();
            _write(writer);
            return writer.ToString();
        }
    }

    public abstract class TemplateBase
    {
        private TextWriter _out;
        private string _body;
        private Dictionary<string, Action<TextWriter>> _sections;

        /// <summary>Name of the layout to render this template's output in; a template sets it: @{ Layout = Model.Layout; }</summary>
        public string Layout { get; set; }

        /// <summary>Shared by a template and its layouts (e.g. ViewBag.Title)</summary>
        public dynamic ViewBag { get; private set; }

        public abstract void Execute();

        internal abstract void SetModel(object model);

        internal string Render(object model, string body, Dictionary<string, Action<TextWriter>> sections, object view_bag)
        {
            SetModel(model);
            _body = body;
            _sections = sections;
            ViewBag = view_bag;
            _out = new StringWriter();
            Execute();
            return _out.ToString();
        }

        /// <summary>In a layout: the output of the template it wraps</summary>
        public RawString RenderBody() => new RawString(_body);

        public bool IsSectionDefined(string name) => _sections.ContainsKey(name);

        public HelperResult RenderSection(string name, bool required = true)
        {
            Action<TextWriter> section;
            if (_sections.TryGetValue(name, out section))
                return new HelperResult(section);
            if (required)
                throw new InvalidOperationException($"Section {name} is not defined");
            return null;
        }

        public void DefineSection(string name, Action action)
        {
            _sections[name] = writer =>
            {
                var old = _out;
                _out = writer;
                try { action(); }
                finally { _out = old; }
            };
        }

        /// <summary>Write the value without HTML encoding: @Raw(html)</summary>
        public RawString Raw(object value) => new RawString(Convert.ToString(value));

        public void Write(object value) => WriteTo(_out, value);

        public void WriteLiteral(string literal) => _out.Write(literal);

        public static void WriteTo(TextWriter writer, object value)
        {
            if (value == null)
                return;
            var helper = value as HelperResult;
            if (helper != null)
                helper.WriteTo(writer);
            else if (value is RawString)
                writer.Write(value.ToString());
            else
                writer.Write(WebUtility.HtmlEncode(value.ToString()));
        }

        public static void WriteLiteralTo(TextWriter writer, string literal) => writer.Write(literal);

        public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params object[] values)
            => WriteAttributeTo(_out, name, prefix, suffix, values);

        /// <summary>
        /// An attribute with code values: a lone null or false value leaves the attribute out, a lone true writes name="name";
        /// null values are skipped with their prefix; code values are HTML-encoded, literal parts are not
        /// </summary>
        public static void WriteAttributeTo(TextWriter writer, string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params object[] values)
        {
            var parts = values.Select(v =>
            {
                var literal = v as Tuple<Tuple<string, int>, Tuple<string, int>, bool>;
                if (literal != null)
                    return Tuple.Create(literal.Item1.Item1, (object)literal.Item2.Item1, true);
                var code = (Tuple<Tuple<string, int>, Tuple<object, int>, bool>)v;
                return Tuple.Create(code.Item1.Item1, code.Item2.Item1, false);
            }).ToList();
            var lone = parts.Count == 1 ? parts[0].Item2 : "";
            if (lone == null || false.Equals(lone))
                return;
            writer.Write(prefix.Item1);
            if (true.Equals(lone))
                writer.Write(name);
            else
                foreach (var part in parts.Where(p => p.Item2 != null))
                {
                    writer.Write(part.Item1);
                    if (part.Item3)
                        writer.Write(part.Item2);
                    else
                        WriteTo(writer, part.Item2);
                }
            writer.Write(suffix.Item1);
        }
    }

    /// <summary>Base class of a template compiled for model type T: @Model is the model passed to Run</summary>
    public abstract class TemplateBase<T> : TemplateBase
    {
        public T Model { get; set; }

        internal override void SetModel(object model) => Model = (T)model;
    }
}
