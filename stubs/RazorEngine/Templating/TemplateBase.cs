// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System;
using System.IO;
using System.Linq;
using RazorEngine.Text;

namespace RazorEngine.Templating
{
    /// <summary>Base of every compiled template: writes literals, encoded values and attributes.</summary>
    public abstract class TemplateBase
    {
        private TextWriter _writer;
        private IEncodedStringFactory _encoder;

        public dynamic ViewBag { get; private set; }

        public abstract void Execute();

        internal abstract void SetModel(object model);

        internal static string Run(Type templateType, object model, DynamicViewBag viewBag, IEncodedStringFactory encoder)
        {
            var template = (TemplateBase)Activator.CreateInstance(templateType);
            using (var writer = new StringWriter())
            {
                template._writer = writer;
                template._encoder = encoder ?? new HtmlEncodedStringFactory();
                template.ViewBag = viewBag ?? new DynamicViewBag();
                template.SetModel(model);
                template.Execute();
                return writer.ToString();
            }
        }

        public RawString Raw(object value) => new RawString(value?.ToString());

        public virtual void Write(object value) => WriteTo(_writer, value);

        public virtual void WriteLiteral(string literal) => WriteLiteralTo(_writer, literal);

        /// <summary>
        /// Only a RawString skips the encoder in this stub, while RazorEngine writes any
        /// IEncodedString, such as an HtmlEncodedString, without encoding it again.
        /// </summary>
        public void WriteTo(TextWriter writer, object value) => writer.Write(value is RawString ? value.ToString() : _encoder.Encode(value));

        public void WriteLiteralTo(TextWriter writer, string literal) => writer.Write(literal);

        public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params AttributeValue[] values)
        {
            var written = values.Where(v => v.Value != null && !false.Equals(v.Value)).ToList();
            if (values.Length > 0 && written.Count == 0)
            {
                return;
            }
            WriteLiteral(prefix.Item1);
            foreach (var value in written)
            {
                WriteLiteral(value.Prefix);
                if (value.Value is bool)
                {
                    WriteLiteral(name);
                }
                else if (value.Literal)
                {
                    WriteLiteral(value.Value.ToString());
                }
                else
                {
                    Write(value.Value);
                }
            }
            WriteLiteral(suffix.Item1);
        }
    }
}
