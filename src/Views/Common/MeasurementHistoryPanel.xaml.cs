/*
 * Shows measurement records in a grid whose columns are built in code from the view model's
 * VisibleColumns. The columns are rebuilt on load, on each data context change, and whenever the
 * subscribed view model raises ColumnLayoutChanged. Unloading detaches that handler. Only the name
 * column can be edited: a commit normalizes the text and then raises MeasurementNameCommitted.
 * Right-click selects the row and decides whether the context menu may open. F2, double-click and
 * the rename menu item all share one deferred edit routine. Delete, retest, export and maximize
 * only raise events; the host performs the actual work. Cell text and swatch colours both come
 * from GetCellDisplayValue through two per-column converters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using 光泽度Pro.Core.Qc;
using 光泽度Pro.ViewModel.Common;

namespace 光泽度Pro.Views.Common;

/// <summary>
/// 測量歷史共用面板。
/// </summary>
public partial class MeasurementHistoryPanel : UserControl
{
    /// <summary>
    /// Caption for the panel, exposed as a dependency property so hosts can bind it; it defaults to
    /// a fixed caption.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(MeasurementHistoryPanel),
        new PropertyMetadata("最近测量记录"));

    /// <summary>
    /// Maximum grid height, exposed as a dependency property; it defaults to 420 device-independent
    /// units.
    /// </summary>
    public static readonly DependencyProperty HistoryGridMaxHeightProperty = DependencyProperty.Register(
        nameof(HistoryGridMaxHeight),
        typeof(double),
        typeof(MeasurementHistoryPanel),
        new PropertyMetadata(420d));

    public static readonly DependencyProperty ShowExportButtonProperty = DependencyProperty.Register(
        nameof(ShowExportButton),
        typeof(bool),
        typeof(MeasurementHistoryPanel),
        new PropertyMetadata(false));

    /// <summary>
    /// Read in code as well as in markup: it sets the retest menu item's visibility and enabled
    /// state, and RetestSelectedMenuItem_Click refuses to raise the event while it is false.
    /// </summary>
    public static readonly DependencyProperty ShowRetestCommandProperty = DependencyProperty.Register(
        nameof(ShowRetestCommand),
        typeof(bool),
        typeof(MeasurementHistoryPanel),
        new PropertyMetadata(false));

    public static readonly DependencyProperty ShowMaximizeButtonProperty = DependencyProperty.Register(
        nameof(ShowMaximizeButton),
        typeof(bool),
        typeof(MeasurementHistoryPanel),
        new PropertyMetadata(false));

    /// <summary>
    /// The view model whose ColumnLayoutChanged handler is currently attached. It is kept so the
    /// handler can be removed from exactly that instance when the data context changes or the panel
    /// unloads.
    /// </summary>
    private MeasurementHistoryViewModel? _subscribedViewModel;
    /// <summary>
    /// Set on every right-button press to whether the press landed inside a record row.
    /// ContextMenuOpening reads it so the menu stays closed over headers or empty grid space.
    /// </summary>
    private bool _canOpenRowContextMenu;

    public MeasurementHistoryPanel()
    {
        InitializeComponent();
        // Loaded re-subscribes because Unloaded detaches. A panel that is removed and shown again
        // would otherwise stop following column layout changes.
        Loaded += MeasurementHistoryPanel_Loaded;
        Unloaded += MeasurementHistoryPanel_Unloaded;
        DataContextChanged += MeasurementHistoryPanel_DataContextChanged;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public double HistoryGridMaxHeight
    {
        get => (double)GetValue(HistoryGridMaxHeightProperty);
        set => SetValue(HistoryGridMaxHeightProperty, value);
    }

    public bool ShowExportButton
    {
        get => (bool)GetValue(ShowExportButtonProperty);
        set => SetValue(ShowExportButtonProperty, value);
    }

    public bool ShowRetestCommand
    {
        get => (bool)GetValue(ShowRetestCommandProperty);
        set => SetValue(ShowRetestCommandProperty, value);
    }

    public bool ShowMaximizeButton
    {
        get => (bool)GetValue(ShowMaximizeButtonProperty);
        set => SetValue(ShowMaximizeButtonProperty, value);
    }

    public event RoutedEventHandler? ExportRequested;
    public event EventHandler<MeasurementRecordData>? MeasurementNameCommitted;
    public event EventHandler<MeasurementRecordData>? DeleteMeasurementRequested;
    public event EventHandler<MeasurementRecordData>? RetestMeasurementRequested;
    public event EventHandler? MaximizeRequested;

    private void MeasurementHistoryPanel_Loaded(object sender, RoutedEventArgs e)
    {
        // DataContextChanged may already have subscribed the same instance; SubscribeToViewModel
        // ignores that repeat, but the columns are still rebuilt.
        SubscribeToViewModel(DataContext as MeasurementHistoryViewModel);
        RebuildHistoryColumns();
    }

    private void MeasurementHistoryPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        // Passing null only detaches the handler and keeps the current columns, so a later Loaded
        // can restore the subscription.
        SubscribeToViewModel(null);
    }

    private void MeasurementHistoryPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The new value may be of another type or null; the cast then yields null and only
        // detaches. RebuildHistoryColumns also leaves the existing columns in place in that case.
        SubscribeToViewModel(e.NewValue as MeasurementHistoryViewModel);
        RebuildHistoryColumns();
    }

    private void SubscribeToViewModel(MeasurementHistoryViewModel? viewModel)
    {
        // Without this check, the Loaded and DataContextChanged calls for the same view model
        // would each add a handler, so every layout change would rebuild the columns twice.
        if (ReferenceEquals(_subscribedViewModel, viewModel))
            return;

        if (_subscribedViewModel is not null)
            _subscribedViewModel.ColumnLayoutChanged -= ViewModel_ColumnLayoutChanged;

        _subscribedViewModel = viewModel;
        if (_subscribedViewModel is not null)
            _subscribedViewModel.ColumnLayoutChanged += ViewModel_ColumnLayoutChanged;
    }

    private void ViewModel_ColumnLayoutChanged(object? sender, EventArgs e)
    {
        RebuildHistoryColumns();
    }

    /// <summary>
    /// Replaces every column with fresh ones in VisibleColumns order, so settings made to old
    /// column objects are lost. An empty VisibleColumns leaves the grid with no columns.
    /// </summary>
    private void RebuildHistoryColumns()
    {
        if (HistoryDataGrid is null)
            return;

        if (DataContext is not MeasurementHistoryViewModel viewModel)
            return;

        HistoryDataGrid.Columns.Clear();
        foreach (MeasurementHistoryColumn column in viewModel.VisibleColumns)
        {
            HistoryDataGrid.Columns.Add(CreateDataGridColumn(viewModel, column));
        }
    }

    /// <summary>
    /// Chooses between three column kinds. An editable column keyed "name" (any casing) becomes a
    /// two-way text column on Name. A display kind of "color" becomes a swatch template. Anything
    /// else becomes a read-only converted text column. The name column is the only one whose
    /// SortMemberPath is "Name", and IsNameColumn relies on that; a non-editable "name" column
    /// therefore counts as a plain text column, and rename is disabled.
    /// </summary>
    private DataGridColumn CreateDataGridColumn(MeasurementHistoryViewModel viewModel, MeasurementHistoryColumn column)
    {
        if (column.IsEditable && string.Equals(column.Key, "name", StringComparison.OrdinalIgnoreCase))
        {
            return new DataGridTextColumn
            {
                Header = viewModel.GetColumnHeader(column),
                Binding = new System.Windows.Data.Binding(nameof(MeasurementRecordData.Name))
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                },
                Width = ResolveColumnWidth(column),
                MinWidth = 140,
                SortMemberPath = nameof(MeasurementRecordData.Name),
                IsReadOnly = false,
                ElementStyle = CreateTextCellStyle("#0F172A", FontWeights.SemiBold),
                EditingElementStyle = CreateNameEditingStyle()
            };
        }

        if (string.Equals(column.DisplayKind, "color", StringComparison.OrdinalIgnoreCase))
        {
            return CreateColorDataGridColumn(viewModel, column);
        }

        return new DataGridTextColumn
        {
            Header = viewModel.GetColumnHeader(column),
            Binding = new System.Windows.Data.Binding(".")
            {
                Mode = BindingMode.OneWay,
                Converter = new MeasurementHistoryColumnValueConverter(column)
            },
            Width = ResolveColumnWidth(column),
            SortMemberPath = ResolveSortMemberPath(column),
            IsReadOnly = true,
            ElementStyle = CreateTextCellStyle(ResolveTextColor(column), ResolveTextWeight(column))
        };
    }

    /// <summary>
    /// Builds a template of a small bordered swatch followed by text, both bound to the whole
    /// record. The swatch brush and the text are parsed from the same display value, so "FF8800"
    /// shows an orange square beside the text FF8800.
    /// </summary>
    private DataGridColumn CreateColorDataGridColumn(MeasurementHistoryViewModel viewModel, MeasurementHistoryColumn column)
    {
        FrameworkElementFactory stackPanel = new(typeof(StackPanel));
        stackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        stackPanel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        FrameworkElementFactory swatch = new(typeof(Border));
        swatch.SetValue(FrameworkElement.WidthProperty, 18d);
        swatch.SetValue(FrameworkElement.HeightProperty, 18d);
        swatch.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        swatch.SetValue(Border.BorderBrushProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1")));
        swatch.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        swatch.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 7, 0));
        swatch.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(".")
        {
            Mode = BindingMode.OneWay,
            Converter = new MeasurementHistoryColorBrushConverter(column)
        });

        FrameworkElementFactory text = new(typeof(TextBlock));
        text.SetValue(TextBlock.FontSizeProperty, 12d);
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155")));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(".")
        {
            Mode = BindingMode.OneWay,
            Converter = new MeasurementHistoryColumnValueConverter(column)
        });

        stackPanel.AppendChild(swatch);
        stackPanel.AppendChild(text);

        // Template columns carry no binding of their own, so sorting depends entirely on the
        // SortMemberPath given here.
        return new DataGridTemplateColumn
        {
            Header = viewModel.GetColumnHeader(column),
            Width = ResolveColumnWidth(column),
            SortMemberPath = ResolveSortMemberPath(column),
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = stackPanel }
        };
    }

    /// <summary>
    /// Acts only when a name cell is committed; Escape yields Cancel, and other columns are
    /// skipped.
    /// </summary>
    private void HistoryDataGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || !IsNameColumn(e.Column))
            return;

        if (e.Row.Item is not MeasurementRecordData record || e.EditingElement is not TextBox textBox)
            return;

        string normalizedName = MeasurementHistoryViewModel.NormalizeName(textBox.Text, record.RecordType);
        // Writing the normalized text back into the editor matters because the LostFocus binding
        // copies the editor's text to Name afterwards and would otherwise restore the raw input.
        textBox.Text = normalizedName;
        record.Name = normalizedName;
        // Posted at Background priority so listeners run after the grid has finished ending the
        // edit, and they see the record's normalized name.
        Dispatcher.BeginInvoke(() => MeasurementNameCommitted?.Invoke(this, record), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Walks up from the clicked element to its row. It then selects that record in both the grid
    /// and the view model, because GetSelectedRecord prefers the view model's copy and the menu
    /// commands act on it.
    /// </summary>
    private void HistoryDataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        DataGridRow? row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row?.DataContext is not MeasurementRecordData record)
        {
            _canOpenRowContextMenu = false;
            return;
        }

        _canOpenRowContextMenu = true;
        HistoryDataGrid.SelectedItem = record;
        if (DataContext is MeasurementHistoryViewModel viewModel)
        {
            viewModel.SelectedRecord = record;
        }
        row.Focus();
    }

    private void HistoryDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A context menu opened from the keyboard reports both cursor offsets as -1. Such menus
        // are allowed even though no right-click marked a row.
        bool isKeyboardTriggered = e.CursorLeft < 0 && e.CursorTop < 0;
        // The menu is suppressed when the right-click missed a row (and the keyboard did not open
        // it), or when nothing is selected.
        if ((!_canOpenRowContextMenu && !isKeyboardTriggered) || GetSelectedRecord() is null)
        {
            e.Handled = true;
            return;
        }

        RetestContextMenuItem.Visibility = ShowRetestCommand ? Visibility.Visible : Visibility.Collapsed;
        RetestContextMenuSeparator.Visibility = ShowRetestCommand ? Visibility.Visible : Visibility.Collapsed;
        RetestContextMenuItem.IsEnabled = ShowRetestCommand;
        // Rename needs an editable name column to exist; without one, BeginSelectedNameEdit would
        // do nothing.
        RenameContextMenuItem.IsEnabled = GetNameColumn() is not null;
        DeleteContextMenuItem.IsEnabled = true;
    }

    private void HistoryDataGrid_KeyDown(object sender, KeyEventArgs e)
    {
        // Skipped while any TextBox has focus, so F2 or Delete typed during a name edit are not
        // turned into a rename or a record deletion.
        if (Keyboard.FocusedElement is TextBox)
            return;

        if (e.Key == Key.F2)
        {
            BeginSelectedNameEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            MeasurementRecordData? record = GetSelectedRecord();
            if (record is not null)
            {
                DeleteMeasurementRequested?.Invoke(this, record);
            }
            // Delete is marked handled even with no selection, so the grid's own Delete handling
            // does not run on this key.
            e.Handled = true;
        }
    }

    private void HistoryDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        DataGridCell? cell = FindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject);
        // Only a double-click inside the name column starts an edit; double-clicks elsewhere keep
        // their default behaviour.
        if (cell is null || !IsNameColumn(cell.Column))
            return;

        BeginSelectedNameEdit();
        e.Handled = true;
    }

    private void RenameSelectedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        BeginSelectedNameEdit();
    }

    private void DeleteSelectedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        MeasurementRecordData? record = GetSelectedRecord();
        if (record is not null)
        {
            DeleteMeasurementRequested?.Invoke(this, record);
        }
    }

    private void RetestSelectedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!ShowRetestCommand)
            return;

        MeasurementRecordData? record = GetSelectedRecord();
        if (record is not null)
        {
            RetestMeasurementRequested?.Invoke(this, record);
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        ExportRequested?.Invoke(this, e);
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        MaximizeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ResetColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MeasurementHistoryViewModel viewModel)
        {
            viewModel.ResetToDefaultColumns();
        }
    }

    private void ShowAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MeasurementHistoryViewModel viewModel)
        {
            viewModel.ShowAllColumns();
        }
    }

    /// <summary>
    /// Makes the name cell current and scrolls it into view. BeginEdit is then deferred to Loaded
    /// priority, giving a virtualized row time to be created after the scroll. Because every other
    /// column is read-only, the first TextBox found in the row is the name editor. It gets focus
    /// with all its text selected. If BeginEdit returns false, nothing is focused.
    /// </summary>
    private void BeginSelectedNameEdit()
    {
        MeasurementRecordData? record = GetSelectedRecord();
        DataGridColumn? nameColumn = GetNameColumn();
        if (record is null || nameColumn is null)
            return;

        HistoryDataGrid.SelectedItem = record;
        HistoryDataGrid.CurrentCell = new DataGridCellInfo(record, nameColumn);
        HistoryDataGrid.ScrollIntoView(record, nameColumn);
        Dispatcher.BeginInvoke(() =>
        {
            HistoryDataGrid.Focus();
            if (!HistoryDataGrid.BeginEdit())
                return;

            if (HistoryDataGrid.ItemContainerGenerator.ContainerFromItem(record) is DataGridRow row)
            {
                FocusTextBox(FindVisualChild<TextBox>(row));
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Prefers the view model's SelectedRecord and reads the grid's own selection only when there
    /// is no view model.
    /// </summary>
    private MeasurementRecordData? GetSelectedRecord()
    {
        if (DataContext is not MeasurementHistoryViewModel viewModel)
            return HistoryDataGrid.SelectedItem as MeasurementRecordData;

        return viewModel.SelectedRecord;
    }

    private DataGridColumn? GetNameColumn()
    {
        return HistoryDataGrid.Columns.FirstOrDefault(IsNameColumn);
    }

    /// <summary>
    /// Identifies the name column by its sort path rather than by header or position. That path is
    /// set only in the editable branch of CreateDataGridColumn.
    /// </summary>
    private static bool IsNameColumn(DataGridColumn column)
    {
        return string.Equals(column.SortMemberPath, nameof(MeasurementRecordData.Name), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The name column always fills the remaining width as a star column, even if it has its own
    /// Width. For other columns, a width that is zero, negative or NaN (the negated comparison
    /// catches NaN) falls back to a default for the key. For example, status with Width 0 gives 82,
    /// an unknown key with Width -1 gives 118, and type with Width 95 keeps 95. Key comparisons
    /// here are ordinal and case-sensitive.
    /// </summary>
    private static DataGridLength ResolveColumnWidth(MeasurementHistoryColumn column)
    {
        if (!(column.Width > 0) || column.Key == "name")
            return column.Key switch
            {
                "timestamp" => new DataGridLength(160),
                "type" => new DataGridLength(78),
                "name" => new DataGridLength(1, DataGridLengthUnitType.Star),
                "status" => new DataGridLength(82),
                "channel" => new DataGridLength(92),
                "deltaTransmittance" => new DataGridLength(106),
                _ => new DataGridLength(118)
            };

        return new DataGridLength(column.Width);
    }

    /// <summary>
    /// Only timestamp, type and status get a path, and status uses a nested property path. Value
    /// columns get an empty path.
    /// </summary>
    private static string ResolveSortMemberPath(MeasurementHistoryColumn column)
    {
        return column.Key switch
        {
            "timestamp" => nameof(MeasurementRecordData.MeasuredAt),
            "type" => nameof(MeasurementRecordData.RecordType),
            "status" => "Result.OverallStatus",
            _ => string.Empty
        };
    }

    private static string ResolveTextColor(MeasurementHistoryColumn column)
    {
        return column.Key == "status" ? "#0F766E" : "#334155";
    }

    /// <summary>
    /// Primary columns, status and deltaTransmittance are drawn bold; every other column uses the
    /// normal weight.
    /// </summary>
    private static FontWeight ResolveTextWeight(MeasurementHistoryColumn column)
    {
        return column.IsPrimary || column.Key == "status" || column.Key == "deltaTransmittance"
            ? FontWeights.Bold
            : FontWeights.Normal;
    }

    /// <summary>
    /// Trims overflowing text with an ellipsis. A new brush and style are created on every call, so
    /// columns share no style instance.
    /// </summary>
    private static Style CreateTextCellStyle(string foreground, FontWeight fontWeight)
    {
        Style style = new(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(foreground)!)));
        style.Setters.Add(new Setter(TextBlock.FontWeightProperty, fontWeight));
        return style;
    }

    private static Style CreateNameEditingStyle()
    {
        Style style = new(typeof(TextBox));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A")!)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ECFDF5")!)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#86EFAC")!)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 2, 6, 2)));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        return style;
    }

    private static bool FocusTextBox(TextBox? textBox)
    {
        if (textBox is null)
            return false;

        textBox.Focus();
        textBox.SelectAll();
        return true;
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first descendant of type T, or null when
    /// there is none. The parent itself is never tested.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;

            T? nested = FindVisualChild<T>(child);
            if (nested is not null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Tests the starting element itself first, then each visual ancestor in turn, and returns null
    /// once the root is passed.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T typed)
                return typed;

            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }

    /// <summary>
    /// Created once per column and holding only that column. ConvertBack returns DoNothing because
    /// its columns are read-only.
    /// </summary>
    private sealed class MeasurementHistoryColumnValueConverter : System.Windows.Data.IValueConverter
    {
        private readonly MeasurementHistoryColumn _column;

        public MeasurementHistoryColumnValueConverter(MeasurementHistoryColumn column)
        {
            _column = column;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MeasurementRecordData record)
                return string.Empty;

            return GetCellDisplayValue(record, _column, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }

    /// <summary>
    /// Adds a leading "#" when it is missing, so "ff8800" becomes "#ff8800" before parsing. Text
    /// that still fails to parse as a colour falls back to a transparent brush.
    /// </summary>
    private sealed class MeasurementHistoryColorBrushConverter : System.Windows.Data.IValueConverter
    {
        private readonly MeasurementHistoryColumn _column;

        public MeasurementHistoryColorBrushConverter(MeasurementHistoryColumn column)
        {
            _column = column;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MeasurementRecordData record)
                return System.Windows.Media.Brushes.Transparent;

            string? colorText = GetCellDisplayValue(record, _column, culture).Trim();
            if (!colorText.StartsWith("#", StringComparison.Ordinal))
                colorText = "#" + colorText;

            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorText));
            }
            catch (FormatException)
            {
                return System.Windows.Media.Brushes.Transparent;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }

    /// <summary>
    /// Meta columns read fields of the record directly, and a DateTime.MinValue timestamp shows as
    /// empty. Other columns use the first value whose key matches case-insensitively; a missing
    /// value gives an empty string. A number uses the column Format, or "0.###" when Format is
    /// blank, so 12.34567 shows as 12.346, or as 12.3 with "0.0". The culture comes from the
    /// binding.
    /// </summary>
    private static string GetCellDisplayValue(MeasurementRecordData record, MeasurementHistoryColumn column, CultureInfo culture)
    {
        if (column.IsMeta)
        {
            return column.Key switch
            {
                "timestamp" => record.MeasuredAt == DateTime.MinValue
                    ? string.Empty
                    : record.MeasuredAt.ToString("yyyy-MM-dd HH:mm:ss", culture),
                "type" => MeasurementHistoryViewModel.GetRecordTypeDisplay(record.RecordType),
                "status" => record.Result.OverallStatus,
                _ => string.Empty
            };
        }

        MeasurementValueData? value = record.Values.FirstOrDefault(item => string.Equals(item.Key, column.Key, StringComparison.OrdinalIgnoreCase));
        if (value is null)
            return string.Empty;

        if (value.NumberValue.HasValue)
        {
            string validFormat = string.IsNullOrWhiteSpace(column.Format) ? "0.###" : column.Format;
            try
            {
                return value.NumberValue.Value.ToString(validFormat, culture);
            }
            catch (FormatException)
            {
                return value.NumberValue.Value.ToString("0.###", culture);
            }
        }

        return value.TextValue;
    }
}
