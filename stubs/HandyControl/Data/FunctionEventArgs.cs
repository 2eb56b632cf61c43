// Stand-in for HandyControl's FunctionEventArgs: routed event arguments that carry a value.
using System.Windows;

namespace HandyControl.Data
{
    public class FunctionEventArgs<T> : RoutedEventArgs
    {
        public T Info { get; }

        public FunctionEventArgs(T info)
        {
            Info = info;
        }
    }
}
