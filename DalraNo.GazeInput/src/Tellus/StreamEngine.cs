namespace DalraNo.GazeInput.Tellus
{
    /// <summary>
    /// The same stream-engine tracker sold under another vendor's name.
    /// </summary>
    public class StreamEngine : Tobii.StreamEngine { }
}
