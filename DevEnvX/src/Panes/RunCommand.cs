/*
 * Run command record in which only Name raises PropertyChanged, so changes to Tag or
 * UseAdministrator are not announced. ToString returns Name for display.
 */
using System;
using System.Runtime.CompilerServices;

namespace DevEnvX.Panes;

public class RunCommand : System.ComponentModel.INotifyPropertyChanged
{
    private string _name;

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public string Name
    {
        get
        {
            return _name; 
        }
        set
        {
            _name = value; 
            // Raised on every set, even when the value is unchanged.
            OnPropertyChanged("Name");
        }
    }

    [Obsolete]
    public string Command { get; set; }

    public string Tag { get; set; }

    public bool UseAdministrator { get; set; }

    /// <summary>
    /// Controls that show this object without a template display its Name.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
