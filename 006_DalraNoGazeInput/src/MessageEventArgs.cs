namespace DalraNo.GazeInput {
    /// <summary>
    /// The message passed in is appended after a fixed prefix separated by a space.
    /// </summary>
    public class NotFoundEventArgs : MessageEventArgs {
	public NotFoundEventArgs() : base("GazeDevice Not Found") { }
	public NotFoundEventArgs(string message) : base("GazeDevice Not Found " + message) { }
    }
    public class StartFailedEventArgs : MessageEventArgs {
	public StartFailedEventArgs() : base("GazeDevice Start Failed") { }
	public StartFailedEventArgs(string message) : base("GazeDevice Start Failed " + message) { }
    }
    public class ReadDataEventArgs : MessageEventArgs {
	public ReadDataEventArgs() : base("GazeDevice Read Data Failed") { }
	public ReadDataEventArgs(string message) : base("GazeDevice Read Data Failed " + message) { }
    }
}
