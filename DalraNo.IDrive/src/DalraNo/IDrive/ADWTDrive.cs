/*
 * Drives a device over UDP by sending two-letter command strings encoded as UTF-8, with one code
 * for each movement method. Initialize opens the UdpClient from application settings and starts a
 * timer that resends the last successfully sent command every 100 ms, so the device keeps
 * receiving the current command. SendUdpCommand and the timer share _lastCommand and _connected
 * under _sendLock. A failed or short send marks the drive disconnected and raises
 * CommunicationsError and then ConnectionClosed on a thread-pool task. Before Initialize runs,
 * _udpClient is null, so the Send result is null and every command counts as failed.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalraNo.IDrive
{
	public class ADWTDrive : IDrive
	{
		public bool Connected => _connected;
		public Task<string> Version => Task.FromResult("2203");
		public Task<string> Model => Task.FromResult("ADWT");
		public event EventHandler<Exception> CommunicationsError;
		public event EventHandler<MessageEventArgs> ConnectionClosed;
		public event EventHandler ConnectionOpened;

		public void Dispose()
		{
			_resendTimer?.Dispose();
			_resendTimer = null;

			_udpClient?.Dispose();
			_udpClient = null;
		}

		private void OnResendTick(object state)
		{
			// Nothing is resent until one command has gone out successfully. The lock keeps a
			// command sent meanwhile from being followed, and replaced, by this resend.
			lock (_sendLock)
			{
				if (_lastCommand != null)
				{
					SendUdpCommand(_lastCommand);
				}
			}
		}

		/// <summary>
		/// Succeeds only when Send reports every byte written: "FW" encodes to 2 bytes, so Send
		/// must return 2. On failure _lastCommand keeps its previous value, so the timer repeats
		/// the last command that did go out.
		/// </summary>
		private bool SendUdpCommand(string command)
		{
			lock (_sendLock)
			{
				var commandArray = Encoding.UTF8.GetBytes(command);
				var commandLength = _udpClient?.Send(commandArray, commandArray.Length);

				_connected = (commandLength == commandArray.Length);

				if (!_connected)
				{
					// Raising the events on a task keeps handlers out of _sendLock and off the
					// caller's thread.
					Task.Run(() =>
					{
						CommunicationsError?.Invoke(this, null);
						ConnectionClosed?.Invoke(this, null);
					});
				}
				else
				{
					_lastCommand = command;
				}

				return _connected;
			}
		}

		public bool Forward()
		{
			return SendUdpCommand("FW");
		}

		public bool ForwardLeft()
		{
			return SendUdpCommand("FL");
		}

		public bool ForwardRight()
		{
			return SendUdpCommand("FR");
		}

		public async Task<bool> Initialize()
		{
			_udpClient = new UdpClient(Properties.Settings.Default.ADWTAddress, Properties.Settings.Default.ADWTPort);
			// A due time of zero fires a tick at once, which sends nothing because _lastCommand is
			// still null.
			_resendTimer = new Timer(OnResendTick, null, TimeSpan.Zero, ResendTimespan);

			_connected = true;
			await Task.Run(() =>
			{
				ConnectionOpened?.Invoke(this, null);
			});

			return true;
		}

		public bool Left()
		{
			return SendUdpCommand("LF");
		}

		public bool Mode()
		{
			return SendUdpCommand("MD");
		}

		public bool Reverse()
		{
			return SendUdpCommand("RV");
		}

		public bool ReverseLeft()
		{
			return SendUdpCommand("RL");
		}

		public bool ReverseRight()
		{
			return SendUdpCommand("RR");
		}

		public bool Right()
		{
			return SendUdpCommand("RI");
		}

		/// <summary>
		/// "ST" is resent by the timer like any other command until a new one succeeds.
		/// </summary>
		public bool Stop()
		{
			return SendUdpCommand("ST");
		}

		private readonly TimeSpan ResendTimespan = TimeSpan.FromMilliseconds(100);
		private UdpClient _udpClient;
		private Timer _resendTimer;
		private bool _connected;
		private string _lastCommand;
		private readonly object _sendLock = new object();
	}
}
