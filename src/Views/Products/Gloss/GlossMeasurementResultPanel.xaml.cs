/*
 * Plays a brief pulse on the measurement result area each time BeginMeasurementUpdateAnimation is
 * called. The card host dims and comes back, and the activity bar sweeps out and collapses again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Views.Products.Gloss
{
    public partial class GlossMeasurementResultPanel : UserControl
    {
        public GlossMeasurementResultPanel()
        {
            InitializeComponent();
        }

        public void BeginMeasurementUpdateAnimation()
        {
            // Passing null clears any opacity animation still running, so a call made during a
            // pulse restarts cleanly from full opacity instead of stacking on a half-finished
            // fade.
            MeasurementCardsHost.BeginAnimation(OpacityProperty, null);
            MeasurementCardsHost.Opacity = 1;
            // Fades from 1 to 0.35 over 120 ms, and AutoReverse brings it back to 1, so the whole
            // dip lasts about 240 ms.
            var highlightOpacity = new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(120))
            {
                AutoReverse = true,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            MeasurementCardsHost.BeginAnimation(OpacityProperty, highlightOpacity);

            // A ScaleTransform starting at ScaleX 0 is created only when the bar lacks one. Later
            // calls reuse the same transform.
            if (MeasurementActivityBar.RenderTransform is not ScaleTransform scaleTransform)
            {
                scaleTransform = new ScaleTransform(0, 1);
                MeasurementActivityBar.RenderTransform = scaleTransform;
            }

            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scaleTransform.ScaleX = 0;
            // The bar starts at ScaleX 0, grows to full width by 260 ms with ease-out, and shrinks
            // back to 0 by 520 ms with ease-in.
            var activityAnimation = new DoubleAnimationUsingKeyFrames();
            activityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            activityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260))) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            activityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520))) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } });
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, activityAnimation);
        }
    }
}
