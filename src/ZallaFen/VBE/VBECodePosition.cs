namespace ZallaFen.VBE
{
    /// <summary>
    /// Cursor position in a code module, 1-based
    /// </summary>
    public class VBECodePosition
    {
        public string Modulename { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
    }

    public enum ObjectState { Unchanged, Modified }
}
