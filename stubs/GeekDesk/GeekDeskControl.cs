// Stand-in for GeekDesk's desk control. GeekDesk is a whole desktop-launcher program and is not
// rebuilt here: this control shows an empty desk.
using System.Windows.Controls;

namespace GeekDesk.Control
{
    public class GeekDeskControl : UserControl
    {
        public GeekDeskControl()
        {
            Content = new Grid();
        }

        public void HideAddToTopspeedStreamMenuItem()
        {
        }

        public void InitDesk(string dataFile)
        {
        }
    }
}
