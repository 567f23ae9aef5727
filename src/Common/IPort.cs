/*
 * Common transport contract that BoxPort uses for serial and TCP connections.
 */
namespace ZENTATOR {
	public interface IPort {
		void Open(string config);
		void Close();
		void WriteLine(string line);
		char ReadChar();
		int BytesToRead { get; }
		bool IsOpen { get; }
		string PortName { get; }
	}
}
