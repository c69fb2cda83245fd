using System.Windows.Input;
using System.Windows.Media;

namespace GameHubManager.Models
{
    /// <summary>
    /// A tool's card on the dashboard.
    /// </summary>
    public class AppItem
    {
        public string Title { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public ImageSource? Background { get; set; }

        public ICommand? Command { get; set; }
    }
}
