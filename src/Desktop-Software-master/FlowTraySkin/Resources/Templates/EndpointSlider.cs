using Flow.Core.Client;
using Flow.Core.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FlowTraySkin.Resources.Templates
{
    /// <summary>Joins one endpoint row of the list to its endpoint: the volume slider and the mute button and image.</summary>
    public class EndpointSlider
    {
        public AudioEndpoint endpoint;
        public HPSlider Slider;
        public Image muteImage;
        public Button muteButton;

        private bool mDragging;

        #region Slider events
        public void sliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                endpoint.epVolume.Volume = (int)Math.Round(e.NewValue);
            }
            catch (Exception ex)
            {
                FlowLog.Log("EndpointSlider:sliderVolume_ValueChanged", Severity.Error, ex);
            }
        }

        public void OnSliderDragStarted(object sender, DragStartedEventArgs e)
        {
            mDragging = true;
        }

        public void OnSliderDragCompleted(object sender, DragCompletedEventArgs e)
        {
            mDragging = false;
        }
        #endregion

        #region Endpoint events
        /// <summary>A change made elsewhere moves the slider, unless it is being dragged, and the mute image.</summary>
        public void externalVolume_ValueChanged(int volume, bool muted)
        {
            Slider.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!mDragging)
                {
                    Slider.Value = volume;
                }
                if (muteImage != null)
                {
                    muteImage.DataContext = muted;
                }
            }));
        }
        #endregion
    }
}
