namespace DalraNo.GazePointer
{
    /// <summary>
    /// Dwell timing of a gaze click, in milliseconds: dwell before the press, hold before the
    /// release and click, and wait before the next press while the gaze stays.
    /// </summary>
    public class GazeClickParameters
    {
        public uint MouseDownDelay { get; set; }
        public uint MouseUpDelay { get; set; }
        public uint RepeatMouseDownDelay { get; set; }
    }
}
