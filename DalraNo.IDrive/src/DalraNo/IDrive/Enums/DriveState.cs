namespace DalraNo.IDrive.Enums
{
	/// <summary>
	/// The command the drive is carrying out, as the drive screen shows it.
	/// </summary>
	public enum DriveState
	{
		Stop,
		Forward,
		ForwardLeft,
		ForwardRight,
		Left,
		Right,
		Reverse,
		ReverseLeft,
		ReverseRight
	}
}
