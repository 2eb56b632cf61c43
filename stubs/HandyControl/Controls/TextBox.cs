// Stand-in for HandyControl's TextBox: a plain WPF text box.
namespace HandyControl.Controls
{
    public class TextBox : System.Windows.Controls.TextBox
    {
    }
}
