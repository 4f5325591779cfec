/*
 * Shows colorimeter measurements in a data grid whose columns are built in code from the view
 * model's VisibleColumns list, and turns grid interactions into events that a host handles. The
 * panel hooks at most one view model at a time, so that ColumnLayoutChanged rebuilds the columns;
 * Loaded, Unloaded and DataContext changes switch that subscription. Name editing starts from a
 * double-click, F2 or the context menu, but only when a column sorts by Name. It ends on Enter,
 * Escape or lost focus, and a commit is reported through MeasurementNameCommitted. A right-click
 * selects the row under the pointer and decides whether the row menu may open; Delete and the menu
 * items raise delete and retest requests instead of acting themselves.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using 光泽度Pro.ViewModel;
using UserControl = System.Windows.Controls.UserControl;

namespace 光泽度Pro.Views.Products.Colorimeter;

public partial class ColorimeterHistoryPanel : UserControl
{
    /// <summary>
    /// Registered as a double with a default of 310, so reading HistoryGridMaxHeight before
    /// anything sets it yields 310.
    /// </summary>
    public static readonly DependencyProperty HistoryGridMaxHeightProperty = DependencyProperty.Register(
        nameof(HistoryGridMaxHeight),
        typeof(double),
        typeof(ColorimeterHistoryPanel),
        new PropertyMetadata(310d));

    /// <summary>
    /// Remembers which view model the ColumnLayoutChanged handler is attached to, so the handler
    /// can be detached before switching to another one or to none.
    /// </summary>
    private ColorimeterHistoryViewModel? _subscribedViewModel;
    /// <summary>
    /// Set on each right mouse press: true only when the press landed on a row bound to a
    /// measurement. ContextMenuOpening reads it to block the menu over headers or empty space.
    /// </summary>
    private bool _canOpenRowContextMenu;

    public ColorimeterHistoryPanel()
    {
        this.InitializeComponent();
        // Unloaded detaches from the view model's event, and Loaded reattaches it when the panel
        // comes back into the tree.
        this.Loaded += this.ColorimeterHistoryPanel_Loaded;
        this.Unloaded += this.ColorimeterHistoryPanel_Unloaded;
        this.DataContextChanged += this.ColorimeterHistoryPanel_DataContextChanged;
    }

    public double HistoryGridMaxHeight
    {
        get => (double)this.GetValue(HistoryGridMaxHeightProperty);
        set => this.SetValue(HistoryGridMaxHeightProperty, value);
    }

    /// <summary>
    /// Raised after Enter or lost focus commits a rename; the argument is the renamed measurement.
    /// </summary>
    public event EventHandler<ColorimeterMeasurementItem>? MeasurementNameCommitted;

    /// <summary>
    /// Raised by the Delete key or the delete menu item; the panel does not remove the item itself.
    /// </summary>
    public event EventHandler<ColorimeterMeasurementItem>? DeleteMeasurementRequested;

    public event EventHandler<ColorimeterMeasurementItem>? RetestMeasurementRequested;

    public event EventHandler? MaximizeRequested;

    private void ColorimeterHistoryPanel_Loaded(object sender, RoutedEventArgs e)
    {
        // Re-subscribes because Unloaded dropped the subscription, and rebuilds because the layout
        // may have changed while the handler was detached.
        this.SubscribeToViewModel(this.DataContext as ColorimeterHistoryViewModel);
        this.RebuildHistoryColumns();
    }

    private void ColorimeterHistoryPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        this.SubscribeToViewModel(null);
    }

    private void ColorimeterHistoryPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A DataContext that is not a history view model becomes null, which only unsubscribes;
        // the rebuild then returns early and leaves the current columns in place.
        this.SubscribeToViewModel(e.NewValue as ColorimeterHistoryViewModel);
        this.RebuildHistoryColumns();
    }

    private void SubscribeToViewModel(ColorimeterHistoryViewModel? viewModel)
    {
        // The same instance, including null followed by null, returns early, so the handler is
        // never attached twice.
        if (ReferenceEquals(this._subscribedViewModel, viewModel))
        {
            return;
        }

        if (this._subscribedViewModel != null)
        {
            this._subscribedViewModel.ColumnLayoutChanged -= this.ViewModel_ColumnLayoutChanged;
        }

        this._subscribedViewModel = viewModel;

        if (this._subscribedViewModel != null)
        {
            this._subscribedViewModel.ColumnLayoutChanged += this.ViewModel_ColumnLayoutChanged;
        }
    }

    private void ViewModel_ColumnLayoutChanged(object? sender, EventArgs e)
    {
        this.RebuildHistoryColumns();
    }

    private void RebuildHistoryColumns()
    {
        // Without a history view model the existing columns are kept rather than cleared.
        if (this.HistoryDataGrid == null || this.DataContext is not ColorimeterHistoryViewModel viewModel)
        {
            return;
        }

        // Columns are recreated from scratch each time, so the grid's column order always follows
        // VisibleColumns.
        this.HistoryDataGrid.Columns.Clear();
        foreach (ColorimeterHistoryColumnOption column in viewModel.VisibleColumns)
        {
            this.HistoryDataGrid.Columns.Add(this.CreateDataGridColumn(column));
        }
    }

    /// <summary>
    /// DisplayKind is compared case-insensitively. "name" and "color" get template columns that use
    /// named resources, and any other value, null included, becomes a one-way text column. Every
    /// column type uses BindingPath as its SortMemberPath, and that value is how Name columns are
    /// later found for editing.
    /// </summary>
    private DataGridColumn CreateDataGridColumn(ColorimeterHistoryColumnOption column)
    {
        if (string.Equals(column.DisplayKind, "name", StringComparison.OrdinalIgnoreCase))
        {
            return new DataGridTemplateColumn
            {
                Header = column.Header,
                Width = new DataGridLength(column.Width),
                SortMemberPath = column.BindingPath,
                CellTemplate = (DataTemplate)this.FindResource("MeasurementNameCellTemplate")
            };
        }

        if (string.Equals(column.DisplayKind, "color", StringComparison.OrdinalIgnoreCase))
        {
            return new DataGridTemplateColumn
            {
                Header = column.Header,
                Width = new DataGridLength(column.Width),
                SortMemberPath = column.BindingPath,
                CellTemplate = (DataTemplate)this.FindResource("ColorHexCellTemplate")
            };
        }

        // TargetNullValue shows a null value as empty text instead of nothing-bound output.
        var binding = new Binding(column.BindingPath)
        {
            Mode = BindingMode.OneWay,
            TargetNullValue = string.Empty
        };

        // A blank or whitespace format is skipped, so the raw value text is shown; with a format
        // of F2, a value of 1.5 would show as 1.50.
        if (!string.IsNullOrWhiteSpace(column.StringFormat))
        {
            binding.StringFormat = column.StringFormat;
        }

        return new DataGridTextColumn
        {
            Header = column.Header,
            Binding = binding,
            Width = new DataGridLength(column.Width),
            SortMemberPath = column.BindingPath,
            ElementStyle = CreateTextCellStyle()
        };
    }

    /// <summary>
    /// A new style is built for each text column: overflowing text is trimmed with an ellipsis, the
    /// text is centered vertically, and the foreground is a fixed color parsed from a hex string.
    /// </summary>
    private static Style CreateTextCellStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty,
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"))));
        return style;
    }

    private void MeasurementNameText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click (ClickCount of 2 or more) on an element bound to a measurement
        // starts an edit; single clicks fall through to normal row selection.
        if (e.ClickCount < 2 || sender is not FrameworkElement element
            || element.DataContext is not ColorimeterMeasurementItem measurement)
        {
            return;
        }

        // Passing the clicked element lets the deferred focus step search only the cell that was
        // clicked.
        this.BeginMeasurementNameEdit(measurement, sender as DependencyObject);
        e.Handled = true;
    }

    /// <summary>
    /// Nothing happens unless the grid has a column sorting by Name. Otherwise the item is put into
    /// edit mode, that cell is scrolled into view, and focus is set later on the dispatcher.
    /// </summary>
    private void BeginMeasurementNameEdit(ColorimeterMeasurementItem measurement, DependencyObject? searchScope = null)
    {
        var nameColumn = this.HistoryDataGrid.Columns.FirstOrDefault(column =>
            string.Equals(column.SortMemberPath, nameof(ColorimeterMeasurementItem.Name), StringComparison.OrdinalIgnoreCase));

        if (nameColumn == null)
        {
            return;
        }

        measurement.BeginEditName();
        this.HistoryDataGrid.ScrollIntoView(measurement, nameColumn);
        // Focus is deferred to Loaded priority so layout can produce the editing visuals before
        // the search for a TextBox runs.
        this.Dispatcher.BeginInvoke(() =>
        {
            if (searchScope != null)
            {
                DependencyObject? parent = searchScope;
                // Walks up from the clicked element to its enclosing DataGridCell, so the search
                // is limited to that cell rather than the whole row.
                while (parent is not null and not DataGridCell)
                {
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                }

                if (parent is DataGridCell cell
                    && FocusTextBox(FindVisualChild<TextBox>(cell)))
                {
                    return;
                }
            }

            // Fallback for F2 and the menu, which pass no scope, or for a cell that held no
            // TextBox: the first TextBox anywhere in the row is used. If the row has no generated
            // container, nothing gets focus, but the item stays in edit mode.
            if (this.HistoryDataGrid.ItemContainerGenerator.ContainerFromItem(measurement) is DataGridRow row)
            {
                if (FocusTextBox(FindVisualChild<TextBox>(row)))
                {
                    return;
                }
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Returns false for null so the caller can try the next place; SelectAll lets typing replace
    /// the whole name.
    /// </summary>
    private static bool FocusTextBox(TextBox? textBox)
    {
        if (textBox == null)
        {
            return false;
        }

        textBox.Focus();
        textBox.SelectAll();
        return true;
    }

    private void MeasurementNameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox
            || textBox.DataContext is not ColorimeterMeasurementItem measurement)
        {
            return;
        }

        // Enter commits and notifies the host, while Escape cancels without notifying. Marking the
        // key handled keeps it from reaching the grid.
        if (e.Key == Key.Enter)
        {
            measurement.CommitNameEdit();
            this.MeasurementNameCommitted?.Invoke(this, measurement);
            Keyboard.ClearFocus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            measurement.CancelNameEdit();
            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    private void MeasurementNameTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Losing focus also commits, but only while the item still reports IsEditingName.
        if (sender is not TextBox textBox
            || textBox.DataContext is not ColorimeterMeasurementItem measurement
            || !measurement.IsEditingName)
        {
            return;
        }

        measurement.CommitNameEdit();
        this.MeasurementNameCommitted?.Invoke(this, measurement);
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        this.MaximizeRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ResetColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is ColorimeterHistoryViewModel viewModel)
        {
            viewModel.ResetToDefaultColumns();
        }
    }

    private void ShowAllColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is ColorimeterHistoryViewModel viewModel)
        {
            viewModel.ShowAllColumns();
        }
    }

    private void HistoryDataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // e.OriginalSource is the innermost element that was hit, so its nearest DataGridRow
        // ancestor identifies the row under the pointer.
        DataGridRow? row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
        ColorimeterMeasurementItem? measurement = row?.DataContext as ColorimeterMeasurementItem;
        if (measurement == null)
        {
            this._canOpenRowContextMenu = false;
            return;
        }

        this._canOpenRowContextMenu = true;
        // The row is selected in both the grid and the view model before the menu opens, so the
        // menu items act on the clicked row.
        this.HistoryDataGrid.SelectedItem = measurement;
        if (this.DataContext is ColorimeterHistoryViewModel viewModel)
        {
            viewModel.SelectedMeasurement = measurement;
        }

        // row cannot be null here, because measurement was read from its DataContext.
        row!.Focus();
    }

    private void HistoryDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // WPF reports cursor coordinates of -1 when a context menu is opened from the keyboard, so
        // such requests skip the right-click check.
        bool explicitMenuRequest = e.CursorLeft < 0 && e.CursorTop < 0;
        // The menu is suppressed when nothing is selected, or when a mouse right-click did not
        // land on a row.
        if ((!this._canOpenRowContextMenu && !explicitMenuRequest) || this.GetSelectedMeasurement() == null)
        {
            e.Handled = true;
            return;
        }

        // Retest depends on the view model, rename needs a Name column, and delete is offered
        // whenever something is selected.
        this.RetestContextMenuItem.IsEnabled = this.DataContext is ColorimeterHistoryViewModel viewModel
            && viewModel.CanRetestSelectedMeasurement;
        this.RenameContextMenuItem.IsEnabled = this.CanRenameInCurrentView();
        this.DeleteContextMenuItem.IsEnabled = true;
    }

    private void HistoryDataGrid_KeyDown(object sender, KeyEventArgs e)
    {
        // While a TextBox has focus, keys belong to it; otherwise Delete inside a name editor
        // would delete the whole measurement instead of a character.
        if (Keyboard.FocusedElement is TextBox)
        {
            return;
        }

        ColorimeterMeasurementItem? measurement = this.GetSelectedMeasurement();
        if (measurement == null)
        {
            return;
        }

        if (e.Key == Key.F2)
        {
            if (this.CanRenameInCurrentView())
            {
                this.BeginMeasurementNameEdit(measurement);
            }

            // F2 is marked handled even when no Name column exists, so the grid's own F2 editing
            // never runs.
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            this.DeleteMeasurementRequested?.Invoke(this, measurement);
            e.Handled = true;
        }
    }

    private void RetestSelectedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ColorimeterMeasurementItem? measurement = this.GetSelectedMeasurement();
        if (measurement != null)
        {
            this.RetestMeasurementRequested?.Invoke(this, measurement);
        }
    }

    private void RenameSelectedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!this.CanRenameInCurrentView())
        {
            return;
        }

        ColorimeterMeasurementItem? measurement = this.GetSelectedMeasurement();
        if (measurement != null)
        {
            this.BeginMeasurementNameEdit(measurement);
        }
    }

    private void DeleteSelectedMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ColorimeterMeasurementItem? measurement = this.GetSelectedMeasurement();
        if (measurement != null)
        {
            this.DeleteMeasurementRequested?.Invoke(this, measurement);
        }
    }

    private ColorimeterMeasurementItem? GetSelectedMeasurement()
    {
        // The grid's SelectedItem is used only when the DataContext is not a history view model;
        // otherwise the view model's SelectedMeasurement is used.
        if (this.DataContext is not ColorimeterHistoryViewModel viewModel)
        {
            return this.HistoryDataGrid.SelectedItem as ColorimeterMeasurementItem;
        }

        return viewModel.SelectedMeasurement;
    }

    private bool CanRenameInCurrentView()
    {
        // This is the same case-insensitive Name test that BeginMeasurementNameEdit uses to find
        // the column to scroll to.
        return this.HistoryDataGrid.Columns.Any(column =>
            string.Equals(column.SortMemberPath, nameof(ColorimeterMeasurementItem.Name), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Depth-first search: each child is checked, and then its own subtree, before the next
    /// sibling, so the first match in that order is returned; returns null if there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            T? descendant = FindVisualChild<T>(child);
            if (descendant != null)
            {
                return descendant;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the element itself when it is already a T, otherwise the nearest T ancestor; returns
    /// null for null input or when the root is passed.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T t)
            {
                return t;
            }

            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }

        return null;
    }
}
