using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace HL7Sensor.Tests
{
    /// <summary>
    /// Runs the built sensor as its own process, as the monitor does, and reads the XML it prints.
    /// </summary>
    public class SensorTests
    {
        /// <summary>
        /// A 2.5 message with control ID MSG00001 in MSH-10; tests change the version by replacing
        /// "|P|2.5".
        /// </summary>
        const string Message = "MSH|^~\\&|APP|FAC|RAPP|RFAC|20260101||ADT^A01|MSG00001|P|2.5\rEVN|A01|20260101\rPID|1||123||DOE^JOHN\r";

        static Process Start(string program, params string[] args)
        {
            // Only standard output is redirected, because the sensor's XML result is read from
            // there.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            return Process.Start(start);
        }

        static XElement Run(params string[] args)
        {
            using var process = Start("HL7Sensor.dll", args);
            // Reading to the end before WaitForExit keeps a full pipe from blocking the child
            // while the test waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return XElement.Parse(output);
        }

        /// <summary>Runs the sensor against the stand-in server, started with the given answer.</summary>
        static XElement RunAgainstServer(string message, string[] answer, params string[] args)
        {
            // Port 0 lets the system choose a free port; answer supplies the acknowledgement code
            // and, optionally, the error code.
            using var server = Start("HL7Server.dll", ["0", .. answer]);
            try
            {
                // The server's first line is "Listening on port N", so its last word is the port.
                string port = server.StandardOutput.ReadLine().Split(' ')[^1];
                return Run(["-host=localhost", "-port=" + port, "-message=" + WriteMessage(message), .. args]);
            }
            finally
            {
                server.Kill();
            }
        }

        /// <summary>Runs the sensor against a listener that reads the request and sends reply, if any.</summary>
        static XElement RunAgainstRawServer(string reply, params string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Reads until a chunk contains 0x1C, the end of the MLLP frame. It then sends the
            // reply unless it is null, and waits on one more Read so the connection stays open
            // while the sensor works.
            Task.Run(() =>
            {
                using var client = listener.AcceptTcpClient();
                var stream = client.GetStream();
                var buffer = new byte[4096];
                int read;
                while ((read = stream.Read(buffer)) > 0 && Array.IndexOf(buffer, (byte)0x1C, 0, read) < 0)
                {
                }
                if (reply != null)
                {
                    stream.Write(Encoding.UTF8.GetBytes("\x0B" + reply + "\x1C\r"));
                }
                stream.Read(buffer);
            });
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            var result = Run(["-host=localhost", "-port=" + port, "-message=" + WriteMessage(Message), .. args]);
            // The listener is stopped only after the sensor has exited; the task is not awaited.
            listener.Stop();
            return result;
        }

        static long? Channel(XElement result, int channel)
        {
            // Null when no result element has that channel, as in an error result.
            return (long?)result.Elements("result").FirstOrDefault(r => (int)r.Element("channel") == channel)?.Element("value");
        }

        static string Error(XElement result)
        {
            // Fails the test unless the error flag is 1, then returns the text.
            Assert.Equal("1", (string)result.Element("error"));
            return (string)result.Element("text");
        }

        static string WriteMessage(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        static int FreePort()
        {
            // Binds and releases a port so that nothing listens there and connecting is expected
            // to be refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Each case passes when the error text starts with the given prefix.
        /// </summary>
        [Theory]
        [InlineData("Error: Missing required argument -host", "-message=m.hl7")]
        [InlineData("Error: -port must lie between 1 and 65535: 70000", "-host=localhost", "-port=70000", "-message=m.hl7")]
        [InlineData("Error: -timeout is not a number: soon", "-host=localhost", "-timeout=soon", "-message=m.hl7")]
        [InlineData("Error: Unknown argument -colour=red", "-host=localhost", "-message=m.hl7", "-colour=red")]
        public void ArgumentErrorsAreErrorResults(string text, params string[] args)
        {
            Assert.StartsWith(text, Error(Run(args)));
        }

        [Fact]
        public void UnreadableMessageFileIsAnErrorResult()
        {
            // A new GUID name in the temp directory, so no such file exists.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hl7");
            Assert.Equal("Error: Failed to read HL7message file " + path, Error(Run("-host=localhost", "-message=" + path)));
        }

        [Fact]
        public void ShortMshSegmentIsAnErrorResult()
        {
            string path = WriteMessage("MSH|^~\\&|APP|FAC\rPID|1\r");
            Assert.StartsWith("Error: Failed to set MSH fields", Error(Run("-host=localhost", "-message=" + path)));
        }

        [Fact]
        public void RefusedConnectionIsAnErrorResult()
        {
            string path = WriteMessage(Message);
            Assert.Contains("refused", Error(Run("-host=localhost", "-port=" + FreePort(), "-message=" + path)));
        }

        [Fact]
        public void AcceptedRoundTripFillsEveryChannelAndLogsThePayload()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // The expected payload in 604 shows MSH-3 replaced by MON and MSH-6 by CLINIC; the log
            // is expected at run.log beside the given run.txt path.
            var result = RunAgainstServer(Message, ["AA"], "-sendapp=MON", "-recvfac=CLINIC", "-debug=" + Path.Combine(dir, "run.txt"));
            Assert.NotNull(Channel(result, 0));
            Assert.Equal(0, Channel(result, 1));
            Assert.Equal(1, Channel(result, 2));
            Assert.Contains("MSH|^~\\&|MON|FAC|RAPP|CLINIC|", File.ReadAllText(Path.Combine(dir, "run.log")));
        }

        [Theory]
        [InlineData("2.5", "AE", "207", 1L, "AE:207 Application internal error")]
        [InlineData("2.3", "AR", "207", 2L, "AR:207 Application internal error.")]
        [InlineData("2.5", "AE", "999", null, "Error: Failed parsing ACK Message")]
        public void ErrorAcknowledgementsNameTheirCode(string version, string code, string errorCode, long? channel1, string text)
        {
            var result = RunAgainstServer(Message.Replace("|P|2.5", "|P|" + version), [code, errorCode]);
            Assert.Equal(channel1, Channel(result, 1));
            Assert.StartsWith(text, (string)result.Element("text"));
        }

        [Fact]
        public void ForeignControlIdIsAMismatch()
        {
            // MSA-2 is OTHER, not the request's MSG00001, and channel 2 is expected to be 2.
            var result = RunAgainstRawServer("MSH|^~\\&|RAPP|RFAC|APP|FAC|20260101||ACK|1|P|2.5\rMSA|AA|OTHER");
            Assert.Equal(0, Channel(result, 1));
            Assert.Equal(2, Channel(result, 2));
        }

        [Fact]
        public void SilencePastTheTimeoutIsReported()
        {
            var watch = Stopwatch.StartNew();
            // A null reply means the listener never answers; the 30-second bound checks that the
            // timeout cut the wait short.
            Assert.Equal("Request timed out", Error(RunAgainstRawServer(null, "-timeout=1")));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }
    }
}
