namespace GarbeRen.Models
{
    /// <summary>A date group header in the message list.</summary>
    public class GroupHeaderItem
    {
        public string Title { get; set; }
    }
}
