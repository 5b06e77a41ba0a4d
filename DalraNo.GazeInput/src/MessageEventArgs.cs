/*
 * Defines event arguments carrying one read-only message; each gaze error type uses a fixed
 * description and, given extra text, appends it after one space.
 */
namespace DalraNo {
    /// <summary>
    /// An event that carries a message; the base of the gaze, device and drive errors.
    /// </summary>
    public class MessageEventArgs : System.EventArgs {
	public MessageEventArgs(string message) { Message = message; }
	public string Message { get; }
    }
}
namespace DalraNo.GazeInput {
    public class NotFoundEventArgs : MessageEventArgs {
	public NotFoundEventArgs() : base("GazeDevice Not Found") { }
	/// <summary>
	/// Example: NotFoundEventArgs("USB") has Message "GazeDevice Not Found USB"; a null argument
	/// leaves a trailing space.
	/// </summary>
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
