namespace DalraNo.IDrive.Enums
{
	/// <summary>
	/// How drive buttons command the drive. ADT lets the board hold or release commands itself.
	/// </summary>
	public enum DriveMode
	{
		ADT,
		Momentary,
		Semi_Latched,
		Hidden
	}
}
