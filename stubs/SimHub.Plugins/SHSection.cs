// Stand-in for SimHub's settings section control: a titled content block.
using System.Windows.Controls;

namespace SimHub.Plugins.Styles
{
    public class SHSection : ContentControl
    {
        public string Title { get; set; }
    }
}
