/*
 * Extends Slider to raise public events when the user starts and finishes dragging its thumb.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FlowTraySkin
{
    /// <summary>A Slider that tells when the drag of its thumb starts and ends.</summary>
    public class HPSlider : Slider
    {
        public event DragStartedEventHandler OnDragStarted;
        public event DragCompletedEventHandler OnDragCompleted;

        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            // The base Slider handling runs before listeners are told.
            base.OnThumbDragStarted(e);
            // No event is raised when no handler is attached.
            OnDragStarted?.Invoke(this, e);
        }

        protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
        {
            base.OnThumbDragCompleted(e);
            OnDragCompleted?.Invoke(this, e);
        }
    }
}
