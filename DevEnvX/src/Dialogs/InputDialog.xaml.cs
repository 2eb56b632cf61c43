/*
 * Modal text prompt with a dark skin. The constructor fills the text box and the title. OK copies
 * the edited text into Input and sets DialogResult true, while Cancel only sets it false.
 */
using System;

using HandyControl.Data;

namespace DevEnvX.Dialogs;

/// <summary>
/// InputDialog.xaml 的交互逻辑
/// </summary>
public partial class InputDialog : HandyControl.Controls.Window
{
    /// <summary>
    /// Null until OK is pressed, so a cancelled dialog leaves it null.
    /// </summary>
    public String Input { get; private set; }

    public InputDialog(string input, string title = null)
    {
        InitializeComponent();
        HandyControl.Themes.Theme.SetSkin(this, SkinType.Dark);
        txtInput.Text = input;
        this.Title = title;
    }

    private void btnOK_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Input = txtInput.Text;
        this.DialogResult = true;
        this.Close();
    }

    private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
