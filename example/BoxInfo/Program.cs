// Example: open a LightLab box and print what it says of itself.
// Usage: mono BoxInfo.exe PORT   (a COM port name, or the host name of a box on TCP)
using System;
using ZENTATOR;

namespace BoxInfo
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("usage: BoxInfo.exe PORT (COM port name or host name)");
				return 2;
			}

			var box = new Box { ShowMessage = Console.WriteLine };
			if (!box.Open(args[0]))
			{
				Console.WriteLine("Could not open " + args[0]);
				return 1;
			}

			Box.AUTHSTATES auth = box.Authenticate();
			if (auth != Box.AUTHSTATES.VALID)
			{
				Console.WriteLine("Authenticate: " + auth);
				box.Disconnect();
				return 1;
			}

			Console.WriteLine("ID:         " + box.VerStr);
			Console.WriteLine("Firmware:   " + box.fwVersion);
			Console.WriteLine("Serial:     " + box.Serialnum);
			foreach (var item in box.Post.ItemStatuses)
			{
				Console.WriteLine("POST " + item.Item + ": " + item.Status);
			}
			Console.WriteLine("Cal serial: " + box.ReadCalSerialnum());
			foreach (string file in box.catDiagFiles())
			{
				Console.WriteLine("Diag file:  " + file);
			}

			box.Disconnect();
			return 0;
		}
	}
}
