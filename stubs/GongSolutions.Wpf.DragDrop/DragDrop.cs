// Stand-in for gong-wpf-dragdrop's attached behaviour: an ItemsControl with IsDragSource starts a
// WPF drag of the item under the mouse; one with IsDropTarget hands drags of its own items to its
// DropHandler, with the item under the cursor as TargetItem. Other drags are left alone.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop
{
    public static class DragDrop
    {
        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop),
            new PropertyMetadata(false, OnIsDragSourceChanged));
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop),
            new PropertyMetadata(false, OnIsDropTargetChanged));
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);
        public static IDropTarget GetDropHandler(UIElement element) => (IDropTarget)element.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement element, IDropTarget value) => element.SetValue(DropHandlerProperty, value);

        /// <summary>
        /// This drop info carries only Data, TargetItem and Effects; gong-wpf-dragdrop's also gives
        /// the insert index and the drag info.
        /// </summary>
        private class DropInfo : IDropInfo
        {
            public object Data { get; set; }
            public object TargetItem { get; set; }
            public DragDropEffects Effects { get; set; }
        }

        // The format under which a drag carries the dragged item.
        private static readonly string DataFormat = typeof(DragDrop).FullName;

        // The drag in progress: WPF's DoDragDrop runs its own loop, so one drag at a time.
        private static Point dragStart;
        private static object draggedItem;
        private static ItemsControl dragSource;

        private static object ItemUnderMouse(ItemsControl itemsControl, object originalSource)
        {
            var container = originalSource is DependencyObject source ? ItemsControl.ContainerFromElement(itemsControl, source) : null;
            return container == null ? null : itemsControl.ItemContainerGenerator.ItemFromContainer(container);
        }

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Setting the property back to false leaves the mouse handlers attached here, while
            // gong-wpf-dragdrop removes its handlers when the property turns off.
            if (d is ItemsControl itemsControl && (bool)e.NewValue)
            {
                itemsControl.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                itemsControl.PreviewMouseMove += DragSource_PreviewMouseMove;
            }
        }

        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var itemsControl = (ItemsControl)sender;
            dragStart = e.GetPosition(itemsControl);
            draggedItem = ItemUnderMouse(itemsControl, e.OriginalSource);
        }

        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var itemsControl = (ItemsControl)sender;
            if (draggedItem == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            Vector moved = e.GetPosition(itemsControl) - dragStart;
            if (System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            dragSource = itemsControl;
            try
            {
                System.Windows.DragDrop.DoDragDrop(itemsControl, new DataObject(DataFormat, draggedItem), DragDropEffects.Move | DragDropEffects.Copy);
            }
            finally
            {
                dragSource = null;
                draggedItem = null;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ItemsControl itemsControl && (bool)e.NewValue)
            {
                itemsControl.AllowDrop = true;
                itemsControl.DragEnter += (s, args) => HandleDrag(s, args, (h, i) => h.DragEnter(i));
                itemsControl.DragOver += (s, args) => HandleDrag(s, args, (h, i) => h.DragOver(i));
                itemsControl.DragLeave += (s, args) => HandleDrag(s, args, (h, i) => h.DragLeave(i));
                itemsControl.Drop += (s, args) => HandleDrag(s, args, (h, i) => h.Drop(i));
            }
        }

        private static void HandleDrag(object sender, DragEventArgs e, System.Action<IDropTarget, IDropInfo> call)
        {
            var itemsControl = (ItemsControl)sender;
            var handler = GetDropHandler(itemsControl);
            // Only drags that began in this same control are passed on, and nothing happens
            // without a DropHandler; gong-wpf-dragdrop also takes drags from other controls and
            // falls back to its default drop handler.
            if (handler == null || dragSource != itemsControl || !e.Data.GetDataPresent(DataFormat))
            {
                return;
            }
            var info = new DropInfo
            {
                Data = e.Data.GetData(DataFormat),
                TargetItem = ItemUnderMouse(itemsControl, e.OriginalSource),
            };
            call(handler, info);
            e.Effects = info.Effects;
            e.Handled = true;
        }
    }
}
