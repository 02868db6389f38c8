/*
 * How does the program work?
 * 
 * This is a sample C# console application that uses BELVEVEX's SCPI commands over 
 * tcp to query the instrument name, trigger repeated sweeps, read back the 
 * measured and stimulus data and display the elapsed time of each measurement.
 * 
 * What to check before running the example?
 * 
 * SCPI Server should be enabled
 * In BELVEVEX's SCPI server settings the 
 * Server Host should be set to match the IP address the the BELVEVEX instrument
 * Server Port should be set to 5025 which matches the port in the example
 */


using System;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;

namespace NI_cycletime_csharp
{
    class Program
    {
        /// <summary>
        /// Set once in Main and passed explicitly to every helper.
        /// </summary>
        private static TcpClient tcpClient;
        private static NetworkStream netStream;
        static void Main(string[] args)
        {
            /* Open the TCP connection */
            try { tcpClient = new TcpClient("127.0.0.1", 5025); }
            catch
            {
                Console.WriteLine("Could not connect to the VNA software through TCP."); 
                Console.WriteLine("Press any key to close...");
                Console.ReadKey();
                // Exits with code 0 even though the connection failed.
                Environment.Exit(0);
            }


            /* Set the stream */
            try { netStream = tcpClient.GetStream(); }
            catch
            {
                Console.WriteLine("Could not open a Network Stream.");
                Console.WriteLine("Press any key to close...");
                Console.ReadKey();
                Environment.Exit(0);
            }



            /*
             *  Example sends a user-defined command to query instrument name 
             */
            String instrumentId = "";
            instrumentId = sendReceive(netStream, tcpClient, "*IDN?");
            Console.WriteLine(instrumentId);


            /*
             * Sample sends a user-defined command to set preset to reset to the default setting
             */

            send(netStream, tcpClient, "SYST:PRES");


            /*
             * Sample sends a user-defined command to set starting frequency  
             */
            send(netStream, tcpClient, string.Format("SENS:FREQ:STAR {0}", "1GHz"));

            /*
             * Sample sends a user-defined command to set stopping frequency  
             */
            send(netStream, tcpClient, string.Format("SENS:FREQ:STOP {0}" , "9GHz"));

            /*
             * Sample sends a user-defined command to set Number of Points to take per sweep  
             */
            send(netStream, tcpClient, string.Format("SENS:SWE:POIN {0}", 1601));
            /*
             * Sample sends a user-defined command to set Measurement Parameter 1 to S21  
             */
            send(netStream, tcpClient, string.Format("CALC:PAR1:DEF {0}", "S21"));

            /*
             * Sample sends a user-defined command to select Measurement Parameter 1 to be 
             * active measurement to read
             */
            send(netStream, tcpClient, "CALC:PAR1:SEL");
            
            /*
             * Sample sends a user-defined command to set Y-Axis format to Logarithmic Magnitude 
             */
            send(netStream, tcpClient, string.Format("CALC:FORM {0}", "MLOG"));

            /*
             * Sample sends a user-defined command to set IFBW to 1 MHz
             */
            send(netStream, tcpClient, string.Format("SENS:BAND {0}", "1MHz"));

            /*
             * Sample sends a user-defined command to set trigger to SCPI to manually trigger the sweeps
             */
            send(netStream, tcpClient, string.Format("TRIG:SOUR {0}", "BUS"));

            // The *OPC? reply is not used, but this query blocks until every setup command above
            // has finished, so setup time never falls into the first timed round. Reading the
            // reply here also keeps it from being taken as the answer to a later query.
            String opc = sendReceive(netStream, tcpClient, "*OPC?");

            /*
             * 
             * **********Timed measurements *********
             * sweep, read fdata and stimulus and measure elapsed sweep time
             */

            for (int i = 0; i < 20; i++)
            {
                // A fresh stopwatch each round times only the trigger, the wait and the two reads.
                // Printing is outside the timed span.
                var timer_total = new Stopwatch();
                timer_total.Start();

                /*
                 *  Example sends a user-defined command to trigger one sweep   
                 */
                send(netStream, tcpClient, "TRIG:SING");

                string response_opc;
                // Waits for the triggered sweep to finish before reading data. Without this wait,
                // FDAT? could return values from before this sweep completed.
                response_opc = sendReceive(netStream, tcpClient, "*OPC?");


                 /*
                  *  Example sends a user-defined command to read back 1601 frequency response points  
                  */
                string response_fdata;
                response_fdata = sendReceive(netStream, tcpClient, "CALC:DATA:FDAT?");

                /*
                 *  Example sends a user-defined command to read back 1601 stimulus/X-axis values  
                 */
                string response_xdata;
                response_xdata = sendReceive(netStream, tcpClient, "SENS:FREQ:DATA?");

                timer_total.Stop();
                TimeSpan elapsed_total = timer_total.Elapsed;
                Console.WriteLine("Elapsed Measurement time, ms:");
                // Rounds to whole milliseconds, so 12.6 ms prints as 13. Convert.ToInt32 rounds
                // halves to even, so 12.5 prints as 12.
                Console.WriteLine(Convert.ToInt32(elapsed_total.TotalMilliseconds));
            }


            /* 
             * Console.Readkey keeps the console open until a user key-press is detected so we can
             * view the measurement times 
             */
            /* Close the network stream and stream client */
            
            Console.ReadKey();
            // The stream and client stay open until the first key press. The second key press
            // closes the console.
            netStream.Close();
            tcpClient.Close();
            Console.WriteLine("Press any key to close...");
            Console.ReadKey();
        }

        /// <summary>
        /// Sends without reading, so use it only for commands that produce no reply. Otherwise the
        /// reply would be read as the answer to the next query.
        /// </summary>
        static void send(NetworkStream stream, TcpClient client, String command)
        {
            writeStream(stream, client, command);
        }
        static String sendReceive(NetworkStream stream, TcpClient client, String command)
        {
            writeStream(stream, client, command);
            return readStream(stream, client);
        }
        static void writeStream(NetworkStream stream, TcpClient client, String command)
        {
            try
            {
                if (stream.CanWrite)
                {
                    /* Adding a newline at the end of the message we send */
                    Byte[] sendBytes = Encoding.UTF8.GetBytes(command + "\n");
                    // The trailing newline ends the command for the SCPI server.
                    stream.Write(sendBytes, 0, sendBytes.Length);
                }
                else
                {
                    // Closes both the stream and the client when writing is not possible. Later
                    // calls then fail inside the catch and send nothing.
                    stream.Close();
                    client.Close();
                }
            }
            catch { }
        }
        static String readStream(NetworkStream stream, TcpClient client)
        {
            String buff = "";
            try
            {
                if (stream.CanRead)
                {
                    // The buffer is sized from the socket's receive buffer, so one Read can take
                    // up to that much data.
                    Byte[] readBytes = new Byte[client.ReceiveBufferSize];
                    var builder = new StringBuilder();
                    int numberOfBytesRead;
                    do
                    {
                        // Read blocks until at least one byte arrives and returns at most
                        // readBytes.Length bytes per call.
                        numberOfBytesRead = stream.Read(readBytes, 0, readBytes.Length);
                        // Bytes are decoded as ASCII, so any byte above 127 becomes '?'. Commands
                        // are sent as UTF-8, which gives the same bytes for ASCII text.
                        builder.Append(Encoding.ASCII.GetString(readBytes, 0, numberOfBytesRead));
                    }
                    // A reply may arrive in several reads; it ends with the newline, or when the
                    // server closes the connection.
                    while (numberOfBytesRead > 0 && readBytes[numberOfBytesRead - 1] != '\n');
                    buff = builder.ToString();
                }
                else
                {
                    stream.Close();
                    client.Close();
                }
            }
            catch { }
            // Returns an empty string when the stream cannot be read or the read throws.
            return buff;
        }
    
    }
}
