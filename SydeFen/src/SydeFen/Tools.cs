namespace SydeFen
{
    /// <summary>One entry of the Tools tab list; the list hides the first property (Kind).</summary>
    public class Tools
    {
        public ToolKind Kind { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
