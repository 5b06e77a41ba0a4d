/*
 * Sends each motion command as a one-byte frame through the inherited _client. The byte is the
 * inherited _interfaceOffset plus the command's position in functionOffset. For example, with an
 * offset of 10, forward sends 11 and mode sends 19. The cast to byte keeps only the low 8 bits, so
 * a sum past 255 wraps: 250 plus mode's 9 sends 3.
 */
namespace Reflecta.Interfaces
{
	public class wchr1 : ReflectaInterfaceBase
	{
		public const string InterfaceName = "wchr1";

		public void stop()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.stop);
			_client.SendFrame(new byte[] { function });
		}

		public void forward()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.forward);
			_client.SendFrame(new byte[] { function });
		}

		public void reverse()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.reverse);
			_client.SendFrame(new byte[] { function });
		}

		public void left()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.left);
			_client.SendFrame(new byte[] { function });
		}

		public void right()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.right);
			_client.SendFrame(new byte[] { function });
		}

		public void forwardLeft()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.forwardLeft);
			_client.SendFrame(new byte[] { function });
		}

		public void forwardRight()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.forwardRight);
			_client.SendFrame(new byte[] { function });
		}

		public void reverseLeft()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.reverseLeft);
			_client.SendFrame(new byte[] { function });
		}

		public void reverseRight()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.reverseRight);
			_client.SendFrame(new byte[] { function });
		}

		public void mode()
		{
			byte function = (byte)(_interfaceOffset + (byte)functionOffset.mode);
			_client.SendFrame(new byte[] { function });
		}

		/// <summary>
		/// Member order defines the bytes on the wire, from stop as 0 up to mode as 9. Inserting or
		/// reordering members changes what every method sends.
		/// </summary>
		private enum functionOffset : byte
		{
			stop,
			forward,
			reverse,
			left,
			right,
			forwardLeft,
			forwardRight,
			reverseLeft,
			reverseRight,
			mode
		}
	}
}
