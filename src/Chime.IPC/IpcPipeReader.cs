using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chime.IPC
{
    /// <summary>
    /// Reads what one end of a queue pipe writes, one JSON document per write, as consecutive JSON documents, so the pipe
    /// works in byte mode too (Unix has no message mode). Used by both Chime.exe and the queue host.
    /// </summary>
    public class IpcPipeReader
    {
        private readonly Stream _pipe;
        private JsonTextReader _reader;

        public IpcPipeReader(Stream pipe)
        {
            _pipe = pipe;
        }

        /// <summary>
        /// The next document, parsed; null when the pipe has ended. After an exception the next read starts afresh.
        /// </summary>
        public T Read<T>(Func<string, T> parse) where T : class
        {
            try
            {
                _reader = _reader ?? new JsonTextReader(new CharByCharReader(new StreamReader(_pipe, new UTF8Encoding(false))))
                {
                    SupportMultipleContent = true,
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Decimal
                };
                return _reader.Read() ? parse(JToken.ReadFrom(_reader).ToString(Formatting.None)) : null;
            }
            catch
            {
                _reader = null;
                throw;
            }
        }
    }
}
