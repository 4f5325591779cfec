/*
 * Collects quality-report header fields in a modal window and hands them to the caller through
 * ReportInfo once it closes. OK copies every box into a new QualityReportInfo. Skip keeps only the
 * inspection date. Both set DialogResult to true, so a caller cannot tell them apart by the result
 * alone. Cancel sets false and leaves ReportInfo as the initial default-constructed instance.
 */
using System;
using System.Windows;
using 光泽度Pro.Service;

namespace 光泽度Pro
{
    public partial class ReportInfoDialog : Window
    {
        /// <summary>
        /// Starts as a default-constructed instance, so reading it after Cancel or a window close
        /// never gives null.
        /// </summary>
        public QualityReportInfo ReportInfo { get; private set; } = new QualityReportInfo();

        public ReportInfoDialog()
        {
            InitializeComponent();
            // Prefills the date as four-digit year, month and day joined by hyphens, using the
            // invariant culture so regional settings cannot change the format.
            InspectionDateBox.Text = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            CustomerNameBox.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ReportInfo = CreateReportInfo();
            DialogResult = true;
            Close();
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            // Only the date carries over; every other field keeps the QualityReportInfo defaults,
            // even if the user typed into those boxes.
            ReportInfo = new QualityReportInfo
            {
                InspectionDate = InspectionDateBox.Text.Trim()
            };
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private QualityReportInfo CreateReportInfo()
        {
            // Each value is trimmed of leading and trailing whitespace before it is stored.
            return new QualityReportInfo
            {
                CustomerName = CustomerNameBox.Text.Trim(),
                SampleName = SampleNameBox.Text.Trim(),
                BatchNumber = BatchNumberBox.Text.Trim(),
                InspectionDate = InspectionDateBox.Text.Trim(),
                Inspector = InspectorBox.Text.Trim(),
                Reviewer = ReviewerBox.Text.Trim(),
                Approver = ApproverBox.Text.Trim(),
                Environment = EnvironmentBox.Text.Trim(),
                Location = LocationBox.Text.Trim(),
                Remarks = RemarksBox.Text.Trim()
            };
        }
    }
}
