/*
 * Forwards each string written to it to the "SqlLogger" log4net logger at Debug level and then
 * passes it to the base TextWriter; WriteLine also wraps the logged text in newlines.
 */
using log4net;
using System.IO;
using System.Text;

namespace DataLayer.Data
{
    /// <summary>
    /// Hack to hook up TextWriter and log4net to Linq-to-SQL logging
    /// </summary>
    public class CompositeWriter : TextWriter
    {
        private static readonly ILog Log = LogManager.GetLogger("SqlLogger");

        public override Encoding Encoding
        {
            get { return System.Text.Encoding.UTF8; }
        }

        public override void Write(string value)
        {
            Log.Debug(value);
            base.Write(value);
        }

        public override void WriteLine(string value)
        {
            Log.Debug("\n" + value + "\n");
            base.WriteLine(value);
        }
    }
}
