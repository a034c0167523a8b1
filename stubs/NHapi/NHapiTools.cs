// Stands in for the NHapiTools library, which this machine's NuGet does not serve: only the
// members that the sensor calls, written from those calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NHapi.Base.Model;
using NHapi.Base.Parser;

namespace NHapiTools.Base.Net
{
    /// <summary>
    /// Sends one message over MLLP (0x0B, message, 0x1C 0x0D) and returns the parsed reply.
    /// </summary>
    public class SimpleMLLPClient
    {
        readonly string _host;
        readonly int _port;
        readonly Encoding _encoding;
        readonly int _timeout;

        /// <param name="timeout">Milliseconds within which the whole reply must have come.</param>
        public SimpleMLLPClient(string host, int port, Encoding encoding, int timeout)
        {
            _host = host;
            _port = port;
            _encoding = encoding;
            _timeout = timeout;
        }

        public IMessage SendHL7Message(IMessage message)
        {
            var parser = new PipeParser();
            using var client = new TcpClient();
            using var cancel = new CancellationTokenSource(_timeout);
            var reply = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                client.ConnectAsync(_host, _port, cancel.Token).AsTask().GetAwaiter().GetResult();
                var stream = client.GetStream();
                stream.Write(_encoding.GetBytes("\x0B" + parser.Encode(message) + "\x1C\r"));
                while (reply.Count < 2 || reply[^2] != 0x1C || reply[^1] != 0x0D)
                {
                    int read = stream.ReadAsync(buffer, cancel.Token).AsTask().GetAwaiter().GetResult();
                    if (read == 0)
                    {
                        throw new IOException("The server closed the connection before the whole reply");
                    }
                    reply.AddRange(buffer[..read]);
                }
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException("No whole reply within " + _timeout + " ms");
            }
            int start = reply.IndexOf(0x0B) + 1;
            return parser.Parse(_encoding.GetString(reply.ToArray(), start, reply.Count - 2 - start));
        }
    }
}
