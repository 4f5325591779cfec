/*
 * Holds everything the trend chart and quality panel bind to for gloss readings at the angles 20,
 * 60 and 85. That covers one value array per angle, shared labels, the Y-axis range, per-angle
 * visibility flags, and status, QC and label texts. All 27 properties are read-only from outside,
 * and Update replaces them together in one call. Values arrive already computed and formatted.
 * This class only stores them and raises notifications through ObservableObject.SetProperty, which
 * fires only when a value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;

namespace 光泽度Pro.ViewModel
{
    public sealed class GlossTrendQualityViewModel : ObservableObject
    {
        /// <summary>
        /// Starts as a new item typed "sample", so bindings never see null before the first Update.
        /// </summary>
        private MeasurementItem _latestMeasurement = new() { Type = "sample" };
        /// <summary>
        /// Trend arrays and labels start empty, so a bound chart has no points until Update
        /// supplies arrays.
        /// </summary>
        private double[] _trendValues20 = System.Array.Empty<double>();
        private double[] _trendValues60 = System.Array.Empty<double>();
        private double[] _trendValues85 = System.Array.Empty<double>();
        private string[] _labels = System.Array.Empty<string>();
        /// <summary>
        /// The Y-axis range defaults to 0 through 100 until Update replaces it.
        /// </summary>
        private double _chartYAxisMinValue;
        private double _chartYAxisMaxValue = 100;
        /// <summary>
        /// Bool flags start true and the Visibility fields start at Visible, the enum's zero value,
        /// so both forms agree before the first Update.
        /// </summary>
        private bool _is20Visible = true;
        private bool _is60Visible = true;
        private bool _is85Visible = true;
        private Visibility _visibility20;
        private Visibility _visibility60;
        private Visibility _visibility85;
        private string _trendLabel = "";
        private string _trendSubLabel = "";
        private string _qualityLabel = "";
        private string _toleranceLabel = "";
        private string _latestToleranceMatchText = "";
        private string _latestOverallStatusText = "";
        private string _latestOverallStatusDetail = "";
        private string _latestQc20Text = "";
        private string _latestQc60Text = "";
        private string _latestQc85Text = "";
        private string _latestStatus20Text = "";
        private string _latestStatus60Text = "";
        private string _latestStatus85Text = "";
        private string _generateReportLabel = "";

        public MeasurementItem LatestMeasurement
        {
            get => _latestMeasurement;
            private set => SetProperty(ref _latestMeasurement, value);
        }

        /// <summary>
        /// SetProperty compares arrays by reference. A new array raises a notification, but writing
        /// into the stored array and passing it again raises none, so anything bound here would not
        /// hear of that change.
        /// </summary>
        public double[] TrendValues20
        {
            get => _trendValues20;
            private set => SetProperty(ref _trendValues20, value);
        }

        public double[] TrendValues60
        {
            get => _trendValues60;
            private set => SetProperty(ref _trendValues60, value);
        }

        public double[] TrendValues85
        {
            get => _trendValues85;
            private set => SetProperty(ref _trendValues85, value);
        }

        /// <summary>
        /// Nothing checks that Labels has the same length as the trend arrays; callers must supply
        /// matching lengths if the chart pairs them by index.
        /// </summary>
        public string[] Labels
        {
            get => _labels;
            private set => SetProperty(ref _labels, value);
        }

        /// <summary>
        /// Min and max are stored as given; callers must pass min below max, as nothing here checks
        /// or swaps them.
        /// </summary>
        public double ChartYAxisMinValue
        {
            get => _chartYAxisMinValue;
            private set => SetProperty(ref _chartYAxisMinValue, value);
        }

        public double ChartYAxisMaxValue
        {
            get => _chartYAxisMaxValue;
            private set => SetProperty(ref _chartYAxisMaxValue, value);
        }

        /// <summary>
        /// Each angle has both a bool and a Visibility. Update sets them from separate arguments,
        /// so keeping them in step is the caller's job.
        /// </summary>
        public bool Is20Visible
        {
            get => _is20Visible;
            private set => SetProperty(ref _is20Visible, value);
        }

        public bool Is60Visible
        {
            get => _is60Visible;
            private set => SetProperty(ref _is60Visible, value);
        }

        public bool Is85Visible
        {
            get => _is85Visible;
            private set => SetProperty(ref _is85Visible, value);
        }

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
        /// Label texts come from the caller and are replaced on every Update along with the data.
        /// </summary>
        public string TrendLabel
        {
            get => _trendLabel;
            private set => SetProperty(ref _trendLabel, value);
        }

        public string TrendSubLabel
        {
            get => _trendSubLabel;
            private set => SetProperty(ref _trendSubLabel, value);
        }

        public string QualityLabel
        {
            get => _qualityLabel;
            private set => SetProperty(ref _qualityLabel, value);
        }

        public string ToleranceLabel
        {
            get => _toleranceLabel;
            private set => SetProperty(ref _toleranceLabel, value);
        }

        /// <summary>
        /// Tolerance match, overall status and detail are independent strings; nothing here derives
        /// one from the per-angle values.
        /// </summary>
        public string LatestToleranceMatchText
        {
            get => _latestToleranceMatchText;
            private set => SetProperty(ref _latestToleranceMatchText, value);
        }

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
        /// QC and status texts come per angle, each from the Update argument named for the same
        /// angle.
        /// </summary>
        public string LatestQc20Text
        {
            get => _latestQc20Text;
            private set => SetProperty(ref _latestQc20Text, value);
        }

        public string LatestQc60Text
        {
            get => _latestQc60Text;
            private set => SetProperty(ref _latestQc60Text, value);
        }

        public string LatestQc85Text
        {
            get => _latestQc85Text;
            private set => SetProperty(ref _latestQc85Text, value);
        }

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

        public string GenerateReportLabel
        {
            get => _generateReportLabel;
            private set => SetProperty(ref _generateReportLabel, value);
        }

        /// <summary>
        /// Takes all 27 values each time. A value that should stay as it is must be passed again,
        /// and an unchanged value raises no notification.
        /// </summary>
        public void Update(
            MeasurementItem latestMeasurement,
            double[] trendValues20,
            double[] trendValues60,
            double[] trendValues85,
            string[] labels,
            double chartYAxisMinValue,
            double chartYAxisMaxValue,
            bool is20Visible,
            bool is60Visible,
            bool is85Visible,
            Visibility visibility20,
            Visibility visibility60,
            Visibility visibility85,
            string trendLabel,
            string trendSubLabel,
            string qualityLabel,
            string toleranceLabel,
            string latestToleranceMatchText,
            string latestOverallStatusText,
            string latestOverallStatusDetail,
            string latestQc20Text,
            string latestQc60Text,
            string latestQc85Text,
            string latestStatus20Text,
            string latestStatus60Text,
            string latestStatus85Text,
            string generateReportLabel)
        {
            // Notifications fire as each line runs, so a handler for LatestMeasurement or
            // TrendValues20 sees the later properties still holding their old values.
            LatestMeasurement = latestMeasurement;
            TrendValues20 = trendValues20;
            TrendValues60 = trendValues60;
            TrendValues85 = trendValues85;
            // Labels is assigned after all three trend arrays and before the axis range, so a
            // handler that redraws on Labels sees the new arrays but the old range.
            Labels = labels;
            ChartYAxisMinValue = chartYAxisMinValue;
            ChartYAxisMaxValue = chartYAxisMaxValue;
            Is20Visible = is20Visible;
            Is60Visible = is60Visible;
            Is85Visible = is85Visible;
            Visibility20 = visibility20;
            Visibility60 = visibility60;
            Visibility85 = visibility85;
            TrendLabel = trendLabel;
            TrendSubLabel = trendSubLabel;
            QualityLabel = qualityLabel;
            ToleranceLabel = toleranceLabel;
            LatestToleranceMatchText = latestToleranceMatchText;
            LatestOverallStatusText = latestOverallStatusText;
            LatestOverallStatusDetail = latestOverallStatusDetail;
            LatestQc20Text = latestQc20Text;
            LatestQc60Text = latestQc60Text;
            LatestQc85Text = latestQc85Text;
            LatestStatus20Text = latestStatus20Text;
            LatestStatus60Text = latestStatus60Text;
            LatestStatus85Text = latestStatus85Text;
            // Set last, so its notification is the final one of a full Update.
            GenerateReportLabel = generateReportLabel;
        }
    }
}
