// Stand-in for HandyControl's Gravatar: a plain control; PlaceHolder is kept and not drawn.
using System.Windows.Controls;

namespace HandyControl.Controls
{
    public class Gravatar : Control
    {
        public string PlaceHolder { get; set; }
    }
}
