/*
 * Implements the drive with no device behind it: every command returns true without doing
 * anything, and Connected is always true. Initialize only raises ConnectionOpened on a thread-pool
 * task and returns true.
 */
using System;
using System.Threading.Tasks;

namespace DalraNo.IDrive
{
	public class NullDrive : IDrive
	{
		public bool Connected => true;
		public Task<string> Version => Task.FromResult("2112");
		public Task<string> Model => Task.FromResult("Null");
		public event EventHandler<Exception> CommunicationsError;
		public event EventHandler<MessageEventArgs> ConnectionClosed;
		public event EventHandler ConnectionOpened;

		public void Dispose()
		{
		}

		public bool Forward()
		{
			return true;
		}

		public bool ForwardLeft()
		{
			return true;
		}

		public bool ForwardRight()
		{
			return true;
		}

		/// <summary>
		/// Awaiting the task means the ConnectionOpened handlers have finished before the caller
		/// sees true.
		/// </summary>
		public async Task<bool> Initialize()
		{
			await Task.Run(() =>
			{
				ConnectionOpened.Invoke(this, null);
			});

			return true;
		}

		public bool Left()
		{
			return true;
		}

		public bool Reverse()
		{
			return true;
		}

		public bool ReverseLeft()
		{
			return true;
		}

		public bool ReverseRight()
		{
			return true;
		}

		public bool Right()
		{
			return true;
		}

		public bool Stop()
		{
			return true;
		}

		public bool Mode()
		{
			return true;
		}
	}
}
