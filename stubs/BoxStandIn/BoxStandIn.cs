// Stand-in for the LightLab analyzer box (a device that can't be had here): it listens on
// 127.0.0.1 port 3490, where ZENTATOR.Box dials a box by host name, and answers each line
// from one store of values shared by every client. SDFOLDER stands for the system SD card.
// Usage: mono BoxStandIn.exe SDFOLDER
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BoxStandIn
{
	public class StandIn
	{
		public const int Port = 3490;
		private const string ACK = "\x06";
		private const string NAK = "\x15";
		private const string ETB = "\x17";
		private const string ZEROES = "0,0,0,0,0,0";

		// Keys of analyte sets: pseudoinverse and chromatogram rows, scaling factors, concentrations
		private static readonly Regex _ansetKey = new Regex(@"^C([pc]\d+|[fn])$");

		public readonly ConcurrentDictionary<string, string> Store = new ConcurrentDictionary<string, string>();
		// A key whose sets are answered with NAK, as a box refuses a value it can't take; only a test sets it
		public string RefusedKey;
		private readonly string _sdFolder;
		private TcpListener _listener;

		public StandIn(string sdFolder)
		{
			_sdFolder = sdFolder;
			Store["#"] = "LightLab box stand-in";
			Store["v"] = "1.3.150";
			Store["x"] = "CBD=0,CBDA=1,CBN=2,D9THC=3,CBC=4,THCA=5";
			Store["o"] = "lcd:3,pwr:3,syssd:3,sysee:3,leds:3,rtc:3,pump:3,seee:3,exp:3,adc:3,flow:3,cal:3,usersd:3,ble:3,wifi:3";
			Store["+u"] = "0,0";
			Store["+B"] = "0,0";
		}

		public void Start()
		{
			_listener = new TcpListener(IPAddress.Loopback, Port);
			_listener.Start();
			new Thread(_accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			_listener.Stop();
		}

		private void _accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = _listener.AcceptTcpClient();
					new Thread(() => _serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException) { }   // stopped
			catch (ObjectDisposedException) { }
		}

		private void _serve(TcpClient client)
		{
			client.NoDelay = true;
			try
			{
				using (client)
				using (NetworkStream stream = client.GetStream())
				{
					var reader = new StreamReader(stream, Encoding.ASCII);
					for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
					{
						byte[] reply = Encoding.ASCII.GetBytes(Answer(line));
						stream.Write(reply, 0, reply.Length);
					}
				}
			}
			catch (IOException) { }   // client gone
		}

		public string Answer(string line)
		{
			if (line == "`") return ACK + "\r\n";
			if (line.StartsWith("`Ss") || line.StartsWith("`Su")) return _sd(line.Substring(3)) + ETB;

			int eq = line.IndexOf('=');
			if (line.StartsWith("`") && eq > 1)
			{
				string key = line.Substring(1, eq - 1);
				string val = line.Substring(eq + 1);
				if (key == RefusedKey) return NAK + "\r\n";
				Store[key] = (val == "z" && _ansetKey.IsMatch(key)) ? ZEROES : val;
				return ACK + "\r\n";
			}
			if (line.StartsWith("`") && line.EndsWith("?") && line.Length > 2)
			{
				string key = line.Substring(1, line.Length - 2);
				string val;
				if (!Store.TryGetValue(key, out val)) val = _ansetKey.IsMatch(key) ? ZEROES : "0";
				return val + "\r\n";
			}
			return NAK + "\r\n";
		}

		private string _sd(string path)
		{
			if (path != "*")
			{
				string file = Path.Combine(_sdFolder, path.TrimStart('/'));
				return File.Exists(file) ? File.ReadAllText(file) : "";
			}

			var listing = new StringBuilder();
			foreach (string dir in Directory.GetDirectories(_sdFolder).OrderBy(d => d))
			{
				listing.Append(Path.GetFileName(dir) + "/\n");
				foreach (string file in Directory.GetFiles(dir).OrderBy(f => f))
				{
					listing.Append("\t" + Path.GetFileName(file) + "\t" + new FileInfo(file).Length + "\n");
				}
			}
			return listing.ToString();
		}

		public static int Main(string[] args)
		{
			if (args.Length != 1 || !Directory.Exists(args[0]))
			{
				Console.Error.WriteLine("usage: BoxStandIn.exe SDFOLDER (an existing folder that stands for the SD card)");
				return 2;
			}
			new StandIn(args[0]).Start();
			Console.WriteLine("Box stand-in listening on 127.0.0.1:" + Port + ", SD card " + args[0]);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
