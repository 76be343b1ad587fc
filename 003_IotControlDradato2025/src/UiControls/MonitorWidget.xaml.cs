/*
 * Code-behind for a WPF control that shows the UiMonitorWidget held in its DataContext. The Send
 * button or Enter commits the edit and reports it through ValueEdited, Cancel or Escape discards
 * it, and the close button raises CloseRequested. Moving the pressed left mouse button past the
 * system drag distances starts a move drag that carries the widget model.
 */
using System;
using IotControlDradato2025.UiModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IotControlDradato2025.UiControls
{
    /// <summary>
    /// Interaktions-Logik für MonitorWidget.xaml
    /// </summary>
    public partial class MonitorWidget : UserControl
    {

        /// <summary>
        /// Position relative to the window where the left button went down, compared in
        /// Widget_MouseMove against the drag thresholds.
        /// </summary>
        private Point dragStartPoint;
        /// <summary>
        /// Stays true while DoDragDrop runs, so MouseMove events during the drag do not start a
        /// second one.
        /// </summary>
        private bool isDragging = false;

        public MonitorWidget()
        {
            InitializeComponent();
        }

        public event Action<UiMonitorWidget> ValueEdited;

        public event Action<UiMonitorWidget> CloseRequested;

        /// <summary>
        /// Null when the DataContext is missing or of another type, which is why each handler
        /// checks it.
        /// </summary>
        private UiMonitorWidget Widget => DataContext as UiMonitorWidget;

        private void CloseWidget_Click(object sender, RoutedEventArgs e)
        {
            if (Widget != null)
                CloseRequested?.Invoke(Widget);
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            CommitAndSend();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Widget?.CancelEdit();
        }

        private void Edit_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter -> senden, Esc -> verwerfen.
            if (e.Key == Key.Enter)
            {
                CommitAndSend();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Widget?.CancelEdit();
                e.Handled = true;
            }
        }

        private void Edit_GotFocus(object sender, RoutedEventArgs e)
        {
            // Beim Fokussieren den Inhalt vollständig markieren.
            if (sender is TextBox tb)
                tb.SelectAll();
        }

        private void CommitAndSend()
        {
            if (Widget == null)
                return;
            Widget.CommitEdit();
            // Raised after CommitEdit, so subscribers get the committed value.
            ValueEdited?.Invoke(Widget);
        }

        private void Widget_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragStartPoint = e.GetPosition(null);
            isDragging = false;
        }

        private void Widget_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || isDragging)
                return;

            var currentPosition = e.GetPosition(null);

            // With a horizontal threshold of 4, a move of 5 pixels to the right starts the drag,
            // while a move of 3 pixels does not.
            if (Math.Abs(currentPosition.X - dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(currentPosition.Y - dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                isDragging = true;

                if (Widget != null)
                    DragDrop.DoDragDrop(this, Widget, DragDropEffects.Move);

                // DoDragDrop returns only when the drag ends, so the flag is cleared after the
                // drop.
                isDragging = false;
            }
        }
    }
}
