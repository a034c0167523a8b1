// A stand-in HL7 server, so that the sensor has something to talk to here: it listens on
// loopback, prints each MLLP-framed message it receives and answers it with an acknowledgement
// built from that request.
// Start: dotnet run --project stubs/HL7Server -- <port> [AA|AE|AR|CA|CE|CR] [error code]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NHapi.Base.Parser;
using NHapi.Base.Util;

string code = args.Length > 1 ? args[1] : "AA";
string errorCode = args.Length > 2 ? args[2] : "207";
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("Listening on port " + ((IPEndPoint)listener.LocalEndpoint).Port);

while (true)
{
    using var client = listener.AcceptTcpClient();
    var stream = client.GetStream();
    var reader = new StreamReader(stream, Encoding.UTF8);
    var message = new StringBuilder();
    int c;
    while ((c = reader.Read()) != -1)
    {
        if (c == 0x0B)
        {
            message.Clear();
        }
        else if (c == 0x1C)
        {
            string request = message.ToString();
            Console.WriteLine(request.Replace('\r', '\n'));
            stream.Write(Encoding.UTF8.GetBytes("\x0B" + Acknowledge(request) + "\x1C\r"));
        }
        else
        {
            message.Append((char)c);
        }
    }
}

string Acknowledge(string request)
{
    var terser = new Terser(new PipeParser().Parse(request));
    string version = terser.Get("/MSH-12");
    string text = code[1] == 'A' ? "Message accepted" : code[1] == 'E' ? "Application error" : "Application reject";
    string ack = string.Join("|", "MSH", "^~\\&", terser.Get("/MSH-5"), terser.Get("/MSH-6"), terser.Get("/MSH-3"),
        terser.Get("/MSH-4"), DateTime.Now.ToString("yyyyMMddHHmmss"), "", "ACK", DateTime.Now.Ticks, terser.Get("/MSH-11"), version)
        + "\rMSA|" + code + "|" + terser.Get("/MSH-10") + "|" + text;
    if (code[1] != 'A')
    {
        // ERR was laid out anew in 2.5.
        ack += int.Parse(version.Split('.')[1]) >= 5
            ? "\rERR||MSH^1^10|" + errorCode + "^" + text + "^HL70357|E"
            : "\rERR|MSH^1^10^" + errorCode + "&" + text + "&HL70357";
    }
    return ack;
}
