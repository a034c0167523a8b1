using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace HL7Sensor.Tests
{
    /// <summary>
    /// Runs the built sensor as its own process, as the monitor does, and reads the XML it prints.
    /// </summary>
    public class SensorTests
    {
        const string Message = "MSH|^~\\&|APP|FAC|RAPP|RFAC|20260101||ADT^A01|MSG00001|P|2.5\rEVN|A01|20260101\rPID|1||123||DOE^JOHN\r";

        static XElement Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HL7Sensor.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return XElement.Parse(output);
        }

        static string Error(XElement result)
        {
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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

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
    }
}
