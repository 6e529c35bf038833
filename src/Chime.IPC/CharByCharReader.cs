using System.IO;

namespace Chime.IPC
{
    /// <summary>
    /// Hands on a reader's text one character per read, so that a JSON reader over a pipe asks only for the characters
    /// of the document it is reading: Mono's StreamReader, asked for more characters than it holds, waits for the pipe's
    /// next bytes.
    /// </summary>
    public class CharByCharReader : TextReader
    {
        private readonly TextReader _reader;

        public CharByCharReader(TextReader reader)
        {
            _reader = reader;
        }

        public override int Read(char[] buffer, int index, int count) => _reader.Read(buffer, index, count > 0 ? 1 : 0);
    }
}
