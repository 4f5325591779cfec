/*
 * Holds the display values for the latest gloss result at the three angles 20, 60 and 85 as
 * bindable properties. Each property has a private setter, so the only way to change them from
 * outside is a call to Update, which replaces all 22 values at once. No formatting or checking
 * happens here: callers pass ready strings, and the setters store them. Every assignment goes
 * through ObservableObject.SetProperty, which raises a change notification only when the new value
 * differs from the stored one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace 光泽度Pro.ViewModel
{
    public sealed class GlossMeasurementResultViewModel : ObservableObject
    {
        /// <summary>
        /// Starts as a new item typed "sample", so bindings have a non-null measurement before the
        /// first Update.
        /// </summary>
        private MeasurementItem _latestMeasurement = new() { Type = "sample" };
        /// <summary>
        /// Strings start empty rather than null, so bound text shows blank until Update supplies
        /// values.
        /// </summary>
        private string _currentStandardSummary = "";
        private string _latestOverallStatusText = "";
        private string _latestOverallStatusDetail = "";
        private string _latestStatus20Text = "";
        private string _latestStatus60Text = "";
        private string _latestStatus85Text = "";
        private string _latestStandard20Text = "";
        private string _latestStandard60Text = "";
        private string _latestStandard85Text = "";
        private string _latestDelta20Text = "";
        private string _latestDelta60Text = "";
        private string _latestDelta85Text = "";
        private string _latestTolerance20Text = "";
        private string _latestTolerance60Text = "";
        private string _latestTolerance85Text = "";
        private string _angle20Label = "";
        private string _angle60Label = "";
        private string _angle85Label = "";
        /// <summary>
        /// Visibility fields take the enum's zero value, Visible, so all three angle rows show
        /// until Update says otherwise.
        /// </summary>
        private Visibility _visibility20;
        private Visibility _visibility60;
        private Visibility _visibility85;

        /// <summary>
        /// Passing the same MeasurementItem instance again raises no notification, so changes made
        /// inside that object are not announced through this property.
        /// </summary>
        public MeasurementItem LatestMeasurement
        {
            get => _latestMeasurement;
            private set => SetProperty(ref _latestMeasurement, value);
        }

        public string CurrentStandardSummary
        {
            get => _currentStandardSummary;
            private set => SetProperty(ref _currentStandardSummary, value);
        }

        /// <summary>
        /// Overall status and its detail are separate values, and nothing here ties one to the
        /// other, so Update callers must keep them consistent.
        /// </summary>
        public string LatestOverallStatusText
        {
            get => _latestOverallStatusText;
            private set => SetProperty(ref _latestOverallStatusText, value);
        }

        public string LatestOverallStatusDetail
        {
            get => _latestOverallStatusDetail;
            private set => SetProperty(ref _latestOverallStatusDetail, value);
        }

        /// <summary>
        /// Status, standard, delta and tolerance texts come in per-angle triples; each is set only
        /// from the Update argument for the same angle.
        /// </summary>
        public string LatestStatus20Text
        {
            get => _latestStatus20Text;
            private set => SetProperty(ref _latestStatus20Text, value);
        }

        public string LatestStatus60Text
        {
            get => _latestStatus60Text;
            private set => SetProperty(ref _latestStatus60Text, value);
        }

        public string LatestStatus85Text
        {
            get => _latestStatus85Text;
            private set => SetProperty(ref _latestStatus85Text, value);
        }

        public string LatestStandard20Text
        {
            get => _latestStandard20Text;
            private set => SetProperty(ref _latestStandard20Text, value);
        }

        public string LatestStandard60Text
        {
            get => _latestStandard60Text;
            private set => SetProperty(ref _latestStandard60Text, value);
        }

        public string LatestStandard85Text
        {
            get => _latestStandard85Text;
            private set => SetProperty(ref _latestStandard85Text, value);
        }

        /// <summary>
        /// Delta texts arrive already formatted; this class does not subtract the standard from the
        /// measured value.
        /// </summary>
        public string LatestDelta20Text
        {
            get => _latestDelta20Text;
            private set => SetProperty(ref _latestDelta20Text, value);
        }

        public string LatestDelta60Text
        {
            get => _latestDelta60Text;
            private set => SetProperty(ref _latestDelta60Text, value);
        }

        public string LatestDelta85Text
        {
            get => _latestDelta85Text;
            private set => SetProperty(ref _latestDelta85Text, value);
        }

        public string LatestTolerance20Text
        {
            get => _latestTolerance20Text;
            private set => SetProperty(ref _latestTolerance20Text, value);
        }

        public string LatestTolerance60Text
        {
            get => _latestTolerance60Text;
            private set => SetProperty(ref _latestTolerance60Text, value);
        }

        public string LatestTolerance85Text
        {
            get => _latestTolerance85Text;
            private set => SetProperty(ref _latestTolerance85Text, value);
        }

        /// <summary>
        /// The caller decides the label text; the number in the property name only fixes which
        /// Update argument feeds it.
        /// </summary>
        public string Angle20Label
        {
            get => _angle20Label;
            private set => SetProperty(ref _angle20Label, value);
        }

        public string Angle60Label
        {
            get => _angle60Label;
            private set => SetProperty(ref _angle60Label, value);
        }

        public string Angle85Label
        {
            get => _angle85Label;
            private set => SetProperty(ref _angle85Label, value);
        }

        /// <summary>
        /// Changing one of these affects the view only where it is bound; the text properties for
        /// that angle keep their values regardless.
        /// </summary>
        public Visibility Visibility20
        {
            get => _visibility20;
            private set => SetProperty(ref _visibility20, value);
        }

        public Visibility Visibility60
        {
            get => _visibility60;
            private set => SetProperty(ref _visibility60, value);
        }

        public Visibility Visibility85
        {
            get => _visibility85;
            private set => SetProperty(ref _visibility85, value);
        }

        /// <summary>
        /// There is no partial update: callers pass every value on each call, so a value that
        /// should stay the same must be passed again as it stands.
        /// </summary>
        public void Update(
            MeasurementItem latestMeasurement,
            string currentStandardSummary,
            string latestOverallStatusText,
            string latestOverallStatusDetail,
            string latestStatus20Text,
            string latestStatus60Text,
            string latestStatus85Text,
            string latestStandard20Text,
            string latestStandard60Text,
            string latestStandard85Text,
            string latestDelta20Text,
            string latestDelta60Text,
            string latestDelta85Text,
            string latestTolerance20Text,
            string latestTolerance60Text,
            string latestTolerance85Text,
            string angle20Label,
            string angle60Label,
            string angle85Label,
            Visibility visibility20,
            Visibility visibility60,
            Visibility visibility85)
        {
            // Assignments run in this order and each notification fires synchronously, so a
            // handler reacting to LatestMeasurement still sees the previous summary, status and
            // angle values.
            LatestMeasurement = latestMeasurement;
            CurrentStandardSummary = currentStandardSummary;
            LatestOverallStatusText = latestOverallStatusText;
            LatestOverallStatusDetail = latestOverallStatusDetail;
            LatestStatus20Text = latestStatus20Text;
            LatestStatus60Text = latestStatus60Text;
            LatestStatus85Text = latestStatus85Text;
            LatestStandard20Text = latestStandard20Text;
            LatestStandard60Text = latestStandard60Text;
            LatestStandard85Text = latestStandard85Text;
            LatestDelta20Text = latestDelta20Text;
            LatestDelta60Text = latestDelta60Text;
            LatestDelta85Text = latestDelta85Text;
            LatestTolerance20Text = latestTolerance20Text;
            LatestTolerance60Text = latestTolerance60Text;
            LatestTolerance85Text = latestTolerance85Text;
            Angle20Label = angle20Label;
            Angle60Label = angle60Label;
            Angle85Label = angle85Label;
            // If every argument equals its stored value, this call raises no notifications;
            // otherwise it raises one for each changed value, up to 22.
            Visibility20 = visibility20;
            Visibility60 = visibility60;
            Visibility85 = visibility85;
        }
    }
}
