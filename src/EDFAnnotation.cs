namespace Nautilus
{
    /// <summary>
    /// An EDF+ annotation: onset and duration in seconds, and its text.
    /// </summary>
    public class EDFAnnotation
    {
        public double StartTime { get; set; }
        public double Duration { get; set; }
        public string Title { get; set; }
    }
}
