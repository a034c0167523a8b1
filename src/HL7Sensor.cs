using Paessler.Config;
using Paessler.Logging;
using Paessler.Xml;
using NHapi.Base.Parser;
using NHapi.Base.Util;
using NHapiTools.Base.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NHapi.Base.Model;

namespace HL7Sensor
{
    class HL7Sensor
    {
        static Config _config;
        static Logger _logger;


        /// <summary>
        /// Get all information from the user about the sensor.
        /// </summary>
        /// <param name="args">Passed arguments</param>
        static Config LoadConfig(string[] args)
        {
            var cfg = Config.Instance;
            // Required arguments
            cfg.Items.Add(new ConfigItem("Host", "host", "The host address of the server", true, true));
            // 2575 is the default port; the range keeps it a valid TCP port.
            cfg.Items.Add(new ConfigItemInteger("Port", "port", "The port of the server", 2575) { Minimum = 1, Maximum = ushort.MaxValue });
            // Optional arguments
            cfg.Items.Add(new ConfigItem("SendingApplication", "sendapp", "Name of the sending application", false, true));
            cfg.Items.Add(new ConfigItem("SendingFacility", "sendfac", "Name of the sending facility", false, true));
            cfg.Items.Add(new ConfigItem("ReceivingApplication", "recvapp", "Name of the receiving application", false, true));
            cfg.Items.Add(new ConfigItem("ReceivingFacility", "recvfac", "Name of the receiving facility", false, true));
            cfg.Items.Add(new ConfigItemInteger("Timeout", "timeout", "Timeout limit", 60));
            cfg.Items.Add(new ConfigItem("Debug", "debug", "Path to debug log", false, true));
            cfg.Items.Add(new ConfigItem("HL7Message", "message", "Path to HL7 message file with ends with .hl7", true, true));

            return cfg;
        }

        static Prtg CreateResult()
        {
            // Reading and header setup come first so that file or MSH problems fail before any
            // network call.
            var queryMessage = new HL7Message(ReadHl7MessageFromDisk());
            SetHeaderFields(queryMessage);

            // Initialize address and payload for the request
            string host = _config["host"] as string;
            int port = (int)_config["port"];
            var parser = new PipeParser();
            string payload = queryMessage.ToString();
            var request = parser.Parse(payload);

            _logger.Debug("Sending Request");
            _logger.Debug(payload);

            // The start time is kept as a binary DateTime and restored after the call; the
            // difference is the round-trip time in milliseconds, e.g. 1200 for 1.2 seconds.
            long requestBinary = DateTime.Now.ToBinary();

            // Blocks until the acknowledgement arrives or the client raises an error, which Main
            // turns into an error result.
            var response = new SimpleMLLPClient(host, port, Encoding.Default, (int)_config["timeout"] * 1000).SendHL7Message(request);

            TimeSpan requestLatency = DateTime.Now.Subtract(DateTime.FromBinary(requestBinary));
            _logger.Debug($"Received respone within {(long)requestLatency.TotalMilliseconds} ms");

            // This will parse the response to the query and return the remaining result values for the xml beeing returned
            var result = ParseResponse(response, request);
            // Channel 0 is latency; ParseResponse fills channels 1 and 2.
            result.AddResult(0, (long)requestLatency.TotalMilliseconds);
            return result;

        }

        private static string ReadHl7MessageFromDisk()
        {
            string path = _config["HL7Message"] as string;
            try
            {
                _logger.Debug("Reading HL7 file: " + path);
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Utils.HandleException(e, _logger);
                // The original exception is logged above but not chained, so the caller sees only
                // this message.
                throw new Exception("Failed to read HL7message file " + path);
            }
        }

        private static void SetHeaderFields(HL7Message queryMessage)
        {
            try
            {
                var sendApp = _config["SendingApplication"] as string;
                var sendFacility = _config["SendingFacility"] as string;
                var receivingApp = _config["ReceivingApplication"] as string;
                var receivingFacility = _config["ReceivingFacility"] as string;
                // The timestamp is always overwritten, while the other header fields change only
                // when given on the command line.
                queryMessage.DateTimeofMessage = DateTime.Now.ToString("yyyyMMddHHmm");

                if (sendApp != null)
                {
                    queryMessage.SendingApplication = sendApp;
                }
                if (sendFacility != null)
                {
                    queryMessage.SendingFacility = sendFacility;
                }
                if (receivingApp != null)
                {
                    queryMessage.ReceivingApplication = receivingApp;
                }
                if (receivingFacility != null)
                {
                    queryMessage.ReceivingFacility = receivingFacility;
                }
            }
            catch (Exception e)
            {
                Utils.HandleException(e, _logger);
                // An MSH segment with too few fields makes the indexers throw, which is reported
                // here as missing delimiters.
                throw new Exception(@"Failed to set MSH fields, check your selected HL7 message for missing delimiters.");
            }
        }

        /// <summary>
        /// Original and commit acknowledgements share values, so AA and CA both mean 0, AE and CE
        /// 1, AR and CR 2.
        /// </summary>
        enum AcknowledgmentCode
        {
            AA = 0,
            AE = 1,
            AR = 2,
            CA = 0,
            CE = 1,
            CR = 2
        }
        
        private static Prtg ParseResponse(IMessage resultMessage, IMessage queryMessage)
        {
            try
            {
                var result = new Prtg("");
                string acknowledgementType = "";
                int acknowledgementTypeCode = 0;
                // 1 means the acknowledgement control ID matches the request; it becomes 2 on
                // mismatch.
                int responseTypeCode = 1;
                var parser = new PipeParser();
                var resultString = parser.Encode(resultMessage);
                // The request is re-encoded and parsed again so its control ID is read from
                // exactly what was sent.
                var queryMessageObject = new HL7Message(parser.Encode(queryMessage));

                // Some parsing to get the sections we need to analyze the response
                // message
                Terser terser = new Terser(resultMessage);
                acknowledgementType = terser.Get("/MSA-1");
                string userMessage = terser.Get("/MSA-3");

                if (userMessage == null)
                {
                    userMessage = "";
                }
                // A missing or unknown MSA-1 leaves the code at 0 and is treated as accepted.
                if (acknowledgementType != null)
                {
                    switch (acknowledgementType)
                    {
                        case "AE":
                        case "CE":
                            {
                                acknowledgementTypeCode = (int)AcknowledgmentCode.AE;
                                break;
                            }
                        case "AR":
                        case "CR":
                            {
                                acknowledgementTypeCode = (int)AcknowledgmentCode.AR;
                                break;
                            }
                        default:
                            break;
                    }
                }

                if (acknowledgementTypeCode > 0)
                {
                    // Reads the minor number of a version like "2.5", so only 2.x versions are
                    // compared; a version with no dot throws here.
                    if (short.Parse(resultMessage.Version.Split('.')[1]) >= 5)
                    {
                        // < 2.5 version uses earlier version of ERR fields
                        // https://web.archive.org/web/20030603213317/http://www.hl7.org/library/data-model/HL7_TAB_FIELD_INDEX.htm#ERR.3
                        string errorLocation = terser.Get("/ERR-2") != null ? terser.Get("/ERR-2") : "";
                        string errorCode = terser.Get("/ERR-3") != null ? terser.Get("/ERR-3") : "";
                        string errorSeverity = terser.Get("/ERR-4") != null ? terser.Get("/ERR-4") : "";
                        string errorCodeApp = terser.Get("/ERR-5") != null ? terser.Get("/ERR-5") : "";
                        string errorParamApp = terser.Get("/ERR-6") != null ? terser.Get("/ERR-6") : "";

                        // int.Parse and the dictionary lookup throw when ERR-3 is empty or not a
                        // listed code, which ends in the outer catch.
                        var hl7Msg = string.Format("{0}: \r HL7ErrorCode: {1} \r  {2} \r HL7ErrorMessage: {3} \r ErrorLocation: {4} \r Severity: {5} \r AppErrorCode: {6} \r AppErrorParam: {7}", acknowledgementType, errorCode, userMessage, Utils.ErrorCodeToMessage[int.Parse(errorCode)], errorLocation, errorSeverity, errorCodeApp, errorParamApp);
                        var helpMessage = acknowledgementType + ":" + errorCode + " " + Utils.ErrorCodeToMessage[int.Parse(errorCode)];
                        _logger.Error(hl7Msg);
                        result.Text = helpMessage;
                    }
                    else
                    {
                        /*
                        HL7 version 2.5 introduced a new ERR sgement model, it has 18 fields where as 
                        earlier versions has more complex and deep ERR segment. The below code gets the
                        code and is basically same as the call to ERR-3-1 for version 2.5
                        */

                        int prtgErrorCode = int.Parse(new HL7Message(resultString).body["ERR"][1].Split('&')[0].Split('^')[3]);
                        // The same line is logged and shown as the sensor text, e.g. "AE:207
                        // Application internal error. " followed by MSA-3.
                        _logger.Error(string.Format(@"{0}:{1} {2}. {3}", acknowledgementType, prtgErrorCode, Utils.ErrorCodeToMessage[prtgErrorCode], userMessage));
                        _logger.Debug(resultString);
                        result.Text = string.Format(@"{0}:{1} {2}. {3}", acknowledgementType, prtgErrorCode, Utils.ErrorCodeToMessage[prtgErrorCode], userMessage);

                    }
                }

                // We generate a new Message Control ID when sending a message, the receiver MUST send back the control id in the ACK
                // to link the request (Query) to a response (ACK). This is to validate that the query acks match.
                if (!parser.GetAckID(resultString).Equals(queryMessageObject.MessageControlID))
                {
                    // A mismatch is reported as a result value, not as an error, so latency and
                    // status are still returned.
                    responseTypeCode = 2;
                }

                // We need to return all relevant information to PRTG this will be rendered
                // in the sensor page
                result.AddResult(1, acknowledgementTypeCode);
                // Channel 1 is the acknowledgement code and channel 2 the control-ID match.
                result.AddResult(2, responseTypeCode);

                return result;
            }
            catch (Exception e)
            {
                // Any failure while reading the acknowledgement, including missing ERR fields, is
                // logged and rethrown with the cause attached.
                _logger.Error(e.ToString(), e.InnerException);
                throw new Exception("Failed parsing ACK Message", e);
            }

        }

        /// <summary>
        /// Sensor Entry point.
        /// </summary>
        /// <param name="args">Arguments passed</param>
        static void Main(string[] args)
        {
            Prtg result;
            try
            {
                var error = "";
                _config = LoadConfig(args);
                _config.parseArguments(args, out error);
                // A non-empty error string from argument parsing is raised as an exception so
                // it is reported as the sensor error.
                if (error != string.Empty) throw new Exception(error);
                // Errors before this line reach HandleException with a null logger, which is why
                // it uses null-conditional calls.
                _logger = Utils.CreateLogger(_config);

                result = CreateResult();
            }
            catch (Exception e)
            {
                // Every failure still produces a printed error result instead of ending the
                // process with an exception.
                result = new Prtg(Utils.HandleException(e, _logger), true);
            }

            // Send PRTG results
            result.Print();
        }
    }

    public static class Utils
    {
        public static Logger CreateLogger(Config cfg)
        {
            var logPath = cfg["debug"] as string;
            if (logPath == null)
                return new Logger(null, false);
            // A .txt path is turned into a .log path; without a debug path logging is disabled.
            return new Logger(logPath.Replace(".txt", ".log"), true);
        }

        /// <summary>
        /// Catch errors and make them friendly for the users, Prtg treats a special
        /// error type that causes a timeout its good to be able to catch the timeout
        /// errors differently and report why the error happened in the PRTG log
        /// </summary>
        /// <param name="e">The exception required</param>
        /// <param name="log">The logger</param>
        public static string HandleException(Exception e, Logger log)
        {
            string responseMessage;

            // Timeouts get a fixed message, while other errors show their own message text.
            if (e is TimeoutException)
            {
                responseMessage = "Request timed out";
            }
            else
            {
                responseMessage = "Error: " + e.Message;

            }

            log?.Error(string.Format("{0}: {1}", responseMessage, e.Message), e);

            log?.Error(e.ToString());

            return responseMessage;
        }

        /// <summary>
        /// Keys are the numeric error codes read from ERR; any code not listed here makes the
        /// lookup throw.
        /// </summary>
        public static Dictionary<int, string> ErrorCodeToMessage = new Dictionary<int, string>
        {
            { 1, "Message accepted" },
            { 100, "Segment sequence error"},
            { 101, "Required field missing"},
            { 102, "Data type error"},
            { 103, "Table value not found"},
            { 200, "Unsupported message type"},
            { 201, "Unsupported event code"},
            { 202, "Unsupported processing id"},
            { 203, "Unsupported version id"},
            { 204, "Unknown key identifier"},
            { 205, "Duplicate key identifier"},
            { 206, "Application record locked"},
            { 207, "Application internal error" }
       };
    }
}
