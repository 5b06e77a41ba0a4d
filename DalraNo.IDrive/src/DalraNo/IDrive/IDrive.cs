using System;
using System.Threading.Tasks;

namespace DalraNo.IDrive
{
	/// <summary>
	/// A drive the drive screen commands: connect, then one call per direction.
	/// </summary>
	public interface IDrive : IDisposable
	{
		bool Connected { get; }
		/// <summary>
		/// Firmware or release version of the drive.
		/// </summary>
		Task<string> Version { get; }
		/// <summary>
		/// Name of the drive; also the command-line argument that picks it.
		/// </summary>
		Task<string> Model { get; }

		event EventHandler<Exception> CommunicationsError;
		event EventHandler<MessageEventArgs> ConnectionClosed;
		event EventHandler ConnectionOpened;

		/// <summary>
		/// Connects to the hardware; true when it is ready for commands.
		/// </summary>
		Task<bool> Initialize();

		bool Stop();
		bool Forward();
		bool ForwardLeft();
		bool ForwardRight();
		bool Left();
		bool Right();
		bool Reverse();
		bool ReverseLeft();
		bool ReverseRight();
		/// <summary>
		/// Switches the hardware's drive mode.
		/// </summary>
		bool Mode();
	}
}
