namespace DalraNo.GazePointer.Enums
{
    /// <summary>
    /// The indicator that shows where the user looks.
    /// </summary>
    public enum GazeDot
    {
        Ball,
        Large,
        Small,
        Off
    }
}
