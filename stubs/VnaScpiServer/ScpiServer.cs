/*
 * Stand-in for the VNA software's SCPI server, not the instrument: it lets
 * src/Program.cs run on a machine with no VNA. It listens on 127.0.0.1:5025,
 * serves one client at a time and answers only the commands that Program.cs sends.
 * Its trace is a through line whose loss in dB grows with frequency.
 */

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VnaScpiServer
{
    public class ScpiServer
    {
        public const String Identification = "Stand-in,VNA SCPI server stand-in,0,1.0";

        public double StartFrequency { get; private set; }
        public double StopFrequency { get; private set; }
        public int Points { get; private set; }
        public String Parameter { get; private set; }
        public bool ParameterSelected { get; private set; }
        public String Format { get; private set; }
        public double Bandwidth { get; private set; }
        public String TriggerSource { get; private set; }
        public int Sweeps { get; private set; }

        private TcpListener listener;
        private List<double> stimulus = new List<double>();
        private List<double> trace = new List<double>();

        public ScpiServer()
        {
            preset();
        }

        static void Main(string[] args)
        {
            new ScpiServer().Start();
            Console.WriteLine("VNA SCPI server stand-in on 127.0.0.1:5025; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, 5025);
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        serveClient(client.GetStream());
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void serveClient(NetworkStream stream)
        {
            /* Commands end in a newline; one read may hold several or part of one */
            Byte[] readBytes = new Byte[4096];
            String pending = "";
            int numberOfBytesRead;
            try
            {
                while ((numberOfBytesRead = stream.Read(readBytes, 0, readBytes.Length)) > 0)
                {
                    pending += Encoding.ASCII.GetString(readBytes, 0, numberOfBytesRead);
                    int end;
                    while ((end = pending.IndexOf('\n')) >= 0)
                    {
                        String reply = handle(pending.Substring(0, end).Trim());
                        pending = pending.Substring(end + 1);
                        if (reply != null)
                        {
                            Byte[] sendBytes = Encoding.ASCII.GetBytes(reply + "\n");
                            stream.Write(sendBytes, 0, sendBytes.Length);
                        }
                    }
                }
            }
            catch (System.IO.IOException) { }
        }

        /// <summary>
        /// Carries out one command and returns its reply, or null for a command with none.
        /// </summary>
        String handle(String command)
        {
            int space = command.IndexOf(' ');
            String header = (space < 0 ? command : command.Substring(0, space)).ToUpperInvariant();
            String argument = space < 0 ? "" : command.Substring(space + 1).Trim();
            // Headers match only in exactly these short forms, after upper-casing. SCPI also
            // accepts long forms such as SENSE:FREQUENCY:START and suffix numbers such as SENS1,
            // which fall through here. Any header not listed, including a query such as
            // SENS:FREQ:STAR?, gets no reply and leaves no error, whereas a SCPI instrument puts
            // an undefined-header error in its error queue.
            switch (header)
            {
                case "*IDN?": return Identification;
                case "*OPC?": return "1";
                case "SYST:PRES": preset(); break;
                case "SENS:FREQ:STAR": StartFrequency = frequency(argument); break;
                case "SENS:FREQ:STOP": StopFrequency = frequency(argument); break;
                case "SENS:SWE:POIN": Points = int.Parse(argument, CultureInfo.InvariantCulture); break;
                case "CALC:PAR1:DEF": Parameter = argument.ToUpperInvariant(); break;
                case "CALC:PAR1:SEL": ParameterSelected = true; break;
                case "CALC:FORM": Format = argument.ToUpperInvariant(); break;
                case "SENS:BAND": Bandwidth = frequency(argument); break;
                case "TRIG:SOUR": TriggerSource = argument.ToUpperInvariant(); break;
                // The sweep runs at once on this command, whatever TriggerSource holds, so a later
                // *OPC? always finds it already done.
                case "TRIG:SING": sweep(); break;
                case "SENS:FREQ:DATA?": return join(stimulus, false);
                case "CALC:DATA:FDAT?": return join(trace, true);
            }
            return null;
        }

        void preset()
        {
            StartFrequency = 100e3;
            StopFrequency = 9e9;
            Points = 201;
            Parameter = "S11";
            ParameterSelected = false;
            Format = "MLOG";
            Bandwidth = 10e3;
            TriggerSource = "INT";
        }

        /* One sweep: the stimulus points, and a loss of 0.5 dB per GHz on each */
        void sweep()
        {
            stimulus.Clear();
            trace.Clear();
            for (int i = 0; i < Points; i++)
            {
                double f = Points == 1 ? StartFrequency : StartFrequency + i * (StopFrequency - StartFrequency) / (Points - 1);
                stimulus.Add(f);
                trace.Add(-0.5 * f / 1e9);
            }
            Sweeps++;
        }

        /* Formatted data has two values a point: for MLOG the dB value and 0 */
        static String join(List<double> values, bool formatted)
        {
            var builder = new StringBuilder();
            foreach (double value in values)
            {
                if (builder.Length > 0)
                {
                    builder.Append(',');
                }
                builder.Append(value.ToString(CultureInfo.InvariantCulture));
                if (formatted)
                {
                    builder.Append(",0");
                }
            }
            return builder.ToString();
        }

        /* A value such as 1GHz, 1.5 MHz or 1000 in hertz */
        static double frequency(String argument)
        {
            String text = argument.Replace(" ", "").ToUpperInvariant();
            String[] units = { "GHZ", "MHZ", "KHZ", "HZ" };
            double[] scales = { 1e9, 1e6, 1e3, 1 };
            for (int i = 0; i < units.Length; i++)
            {
                if (text.EndsWith(units[i]))
                {
                    return double.Parse(text.Substring(0, text.Length - units[i].Length), CultureInfo.InvariantCulture) * scales[i];
                }
            }
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
