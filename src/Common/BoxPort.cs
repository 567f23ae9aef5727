/*
 * Carries line-based text to and from a box over either a serial COM port or a TCP connection,
 * both behind IPort. BoxPort.Open picks the transport from the port name, then Sendln writes lines
 * and rxUntil gathers incoming characters; Open must run first, since the other members use the
 * port it creates.
 */
using System;
using System.Linq;
using System.Text;
using ZENTATOR.Common;
using System.IO.Ports;
using std=System.Threading;
using System.Net.Sockets;

namespace ZENTATOR
    {
	public class SerialPort: IPort
		{
		private System.IO.Ports.SerialPort _port;

		public void Open(string config)
			{
			_port = new System.IO.Ports.SerialPort();
			_port.PortName = config;
			_port.BaudRate = 9600;	// boot
			_port.BaudRate = 115200;	// app
			_port.Parity = Parity.None;
			_port.DataBits = 8;
			_port.StopBits = StopBits.One;
			_port.Handshake = Handshake.None;
			_port.NewLine = "\r\n";
			_port.ReadTimeout = 500;	// mS
			_port.WriteTimeout = 500;	// mS
			_port.Open();
			}
		public void Close()
			{
			if (_port != null)
				{
				_port.Close();
				_port = null;
				}
			}

		public void WriteLine(string line)
			{
			_port.WriteLine(line);
			}

		public char ReadChar()
			{
			return (char)_port.ReadChar();
			}

		public int BytesToRead
			{
			get { return _port.BytesToRead; }
			}

		public bool IsOpen
			{
			get { return _port.IsOpen; }
			}

		public string PortName
			{
			get { return _port.PortName; }
			}
		}

	public class TCPSocket: IPort
		{
		private TcpClient _port;
		private string NetName;

		public void Open(string config)
			{
			NetName = config;
			// Connects to TCP port 3490 on the given host at once, and throws if the connection
			// cannot be made.
			_port = new TcpClient(config, 3490);
			_port.ReceiveTimeout = 500;	// mS
			_port.SendTimeout = 500;	// mS
			_port.NoDelay = true;
			}

		public void Close()
			{
			if (_port != null)
				{
				_port.Close();
				_port = null;
				}
			}

		public void WriteLine(string line)
			{
			// Appends the same CR-LF terminator the serial transport uses as its NewLine.
			byte[] b = Encoding.ASCII.GetBytes(line + "\r\n");
			_port.GetStream().Write(b, 0, b.Length);
			}

		public char ReadChar()
			{
			return (char)_port.GetStream().ReadByte();
			}

		public int BytesToRead
			{
			get { return _port.Available;}
			}

		public bool IsOpen
			{
			get { return _port.Connected; }
			}

		public string PortName
			{
			get { return NetName; }
			}
		}




	// This class is analogous to androino Serial.
	public class BoxPort
		{
		public class ResponseEventArgs: EventArgs
			{
			public readonly string line;

			public ResponseEventArgs(string l)
				{
				line = l;
				}
			}

		private IPort _sp;
		private const int DBG_STR_MAX_LENGTH = 125;

		public IPort GetSerialPort()
			{
			return _sp;
			}

		public bool IsOpen
			{
			get { return _sp.IsOpen; }
			}

		public string Port
			{
			get { return _sp.PortName; }
			}

		public int PortNumber
			{
			// "COM7" yields 7; a name that is not a number once "COM" is removed, such as a host
			// name, yields 0.
			get { return Port.Replace("COM", "").toI32(); }
			}

		public BoxPort()
			{
			}

		public bool Open(string portname)
			{
			try
				{
				// Any name containing "COM" selects the serial transport; any other name is a
				// host, keeping only the trimmed text before the first '/', so "boxhost / lab"
				// becomes "boxhost".
				if (portname.Contains("COM"))
					{
					_sp = new SerialPort();
					}
				else
					{
					portname = portname.Split('/')[0].Trim();
					_sp = new TCPSocket();
					}
				_sp.Open(portname);
				}
			catch (Exception ex)
				{
				throw ex;
				}

			return IsOpen;
			}

		public void Close()
			{
			_sp.Close();
			}

		// Sends the line followed by the port's line terminator.
		public void Sendln(string s)
			{
			// Lines longer than 125 characters throw before anything is written.
			if (s.Length > DBG_STR_MAX_LENGTH)
				{
				throw (new Exception("Attempted to write " + s.Length + " chars to debug, max is " + DBG_STR_MAX_LENGTH  ));
				}
			_sp.WriteLine(s);
			}

		private long _mktmo(int tmoSecs)
			{
			return DateTime.Now.Ticks + (tmoSecs * TimeSpan.TicksPerSecond);
			}

		/// <summary>
		/// The timeout runs from the last received character and restarts with each one. '\r' is
		/// dropped but the end character is kept, so "OK\r\n" read up to '\n' returns "OK\n". Any
		/// exception, such as a read timeout, ends the wait and returns what was gathered so far.
		/// </summary>
		public string rxUntil(char chEnd, int tmoSecs)
			{
			string rx = "";
			try
				{
				long tmo = _mktmo(tmoSecs);
				while (DateTime.Now.Ticks < tmo)
					{
					while (_sp.BytesToRead > 0)
						{
						char ch;
						tmo = _mktmo(tmoSecs);
						ch = _sp.ReadChar();
						if (ch != '\r')
							{
							rx += ch;
							}
						if (ch == chEnd)
							{
							return rx;
							}
						}
					System.Threading.Thread.Sleep(10);
					}
				}
			catch {}

			return rx;
			}

		public void _clearRxQueue()
			{
			while(_sp.BytesToRead > 0)
				{
				_sp.ReadChar();
				}
			}

		}
}
