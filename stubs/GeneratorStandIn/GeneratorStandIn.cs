// Stand-in for the X-ray generator, a device these machines lack. It sits on the far end of a
// pseudo-terminal pair made by socat, so summit.Generator opens a real port name. It holds the
// generator's configuration (C01-C16) and user values (U01-U10), checks each packet's marker,
// checksum and length as Generator does, and answers every packet marked W from that state.
// Used in-process by tests/summit.Tests, and as a program that prints each packet it gets and sends:
//   dotnet run --project stubs/GeneratorStandIn -- <port>
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public sealed class GeneratorStandIn : IDisposable
    {
        // The generator's state at start: low power (U01 = 0); charts are comma-separated numbers.
        public readonly ConcurrentDictionary<string, string> State = new ConcurrentDictionary<string, string>
        {
            ["C01"] = "2.10", ["C02"] = "1.04", ["C03"] = "HF 50-150", ["C04"] = "50", ["C05"] = "40",
            ["C06"] = "150", ["C07"] = "0", ["C08"] = "10,25,50,100", ["C09"] = "100,200,320,400,500",
            ["C10"] = "1", ["C11"] = "1", ["C12"] = "1", ["C13"] = "0", ["C14"] = "1234",
            ["C15"] = "0.5,1,2,4,8", ["C16"] = "1,2.5,5,10,20,40",
            ["U01"] = "0", ["U02"] = "70", ["U03"] = "S", ["U04"] = "10", ["U05"] = "100",
            ["U06"] = "T", ["U07"] = "0", ["U08"] = "1", ["U09"] = "0", ["U10"] = "0",
        };

        // Every packet that passed the checks, as read, including those it did not answer.
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

        // The last value the workstation sent in E04.
        public string LastWorkstationError { get; private set; }

        private readonly SerialPort port;
        private readonly Thread reader;
        private readonly Action<string> log;
        private readonly object sendLock = new object();
        private DateTime lastSent = DateTime.MinValue;
        private DateTime silentUntil = DateTime.MinValue;
        private volatile bool running = true;

        public GeneratorStandIn(string portName, Action<string> log = null)
        {
            this.log = log ?? (line => { });
            port = new SerialPort(portName, 38400) { ReadTimeout = 200 };
            port.Open();
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: GeneratorStandIn <port>");
                Environment.Exit(1);
            }
            using (new GeneratorStandIn(args[0], Console.WriteLine))
            {
                Console.WriteLine("generator stand-in listening on " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        // Frames a body the way the generator does: "~U&", the 8-hex byte sum, "&", the 4-hex length.
        public static string Frame(string body)
        {
            uint sum = 0;
            foreach (char c in body)
                sum += c;
            return "~U&" + sum.ToString("X8") + "&" + body.Length.ToString("X4") + body;
        }

        // Sends a packet of the caller's own, framed.
        public void Send(string body)
        {
            SendLine(Frame(body));
        }

        // Sends a line as it is, so a caller can also send a broken packet or, without its end, the
        // first part of one. Generator reads one line per DataReceived event, so two packets are
        // kept about 100 ms apart.
        public void SendLine(string line, bool end = true)
        {
            lock (sendLock)
            {
                TimeSpan wait = lastSent.AddMilliseconds(100) - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                port.Write(end ? line + "\n" : line);
                lastSent = DateTime.UtcNow;
            }
            log("sent " + line);
        }

        // For this long, packets are still read and recorded but not answered.
        public void FallSilent(int milliseconds)
        {
            silentUntil = DateTime.UtcNow.AddMilliseconds(milliseconds);
        }

        public void Dispose()
        {
            running = false;
            reader.Join();
            port.Close();
        }

        private void Read()
        {
            while (running)
            {
                string line;
                try
                {
                    line = port.ReadLine();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                if (IsValid(line))
                    Answer(line);
            }
        }

        private static bool IsValid(string line)
        {
            string[] fields = line.Split('&');
            if (fields[0] != "~U" || fields.Length <= 3)
                return false;
            uint checkSum;
            int length;
            if (!Regex.IsMatch(fields[1], "^[a-zA-Z0-9]*$") || !uint.TryParse(fields[1], System.Globalization.NumberStyles.HexNumber, null, out checkSum))
                return false;
            if (!Regex.IsMatch(fields[2], "^[a-zA-Z0-9]*$") || !int.TryParse(fields[2], System.Globalization.NumberStyles.HexNumber, null, out length))
                return false;
            uint sum = 0;
            for (int i = 16; i < line.Length; i++)
                sum += line[i];
            return sum == checkSum && length == line.Length - 16;
        }

        private void Answer(string line)
        {
            Received.Enqueue(line);
            log("got " + line);
            string[] fields = line.Split('&');
            if (fields[3] != "W" || DateTime.UtcNow < silentUntil)
                return;

            bool powerUp = false;
            StringBuilder reply = new StringBuilder("&W");
            for (int i = 4; i < fields.Length; i++)
            {
                string field = fields[i];
                if (field.Length >= 4 && field[3] == '=')
                {
                    string name = field.Substring(0, 3);
                    string value = field.Substring(4);
                    if (value == "?")
                        value = State.TryGetValue(name, out string held) ? held : "#";
                    else if (name == "E04")
                        LastWorkstationError = value;
                    else if (name == "E00")
                        foreach (string message in new[] { "E01", "E02", "E03" })
                            State.TryRemove(message, out _);
                    else
                    {
                        powerUp |= name == "U01" && State["U01"] == "0" && (value == "1" || value == "2");
                        State[name] = value;
                    }
                    field = name + "=" + value;
                }
                reply.Append('&').Append(field);
            }
            Send(reply.ToString());
            if (powerUp)
                Send("&G&A04=1");
        }
    }
}
