// Stand-in for gong-wpf-dragdrop's drop handler interfaces.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo);
        void DragOver(IDropInfo dropInfo);
        void DragLeave(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
        void DropHint(IDropHintInfo dropHintInfo);
    }

    /// <summary>
    /// The library's IDropInfo has many more members, such as InsertIndex.
    /// </summary>
    public interface IDropInfo
    {
        object Data { get; }
        object TargetItem { get; }
        DragDropEffects Effects { get; set; }
    }

    public interface IDropHintInfo
    {
    }
}
