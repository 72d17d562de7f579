/*
 * Builds a modal-style window, in code only, that lists the drawing's detected sheet regions one
 * block-name group at a time and lets the user check sheets for export or printing. The
 * constructor builds every control, then groups the view model's regions by normalized block name.
 * The group combo box fills the displayed collection, and that collection drives the grid. Check
 * state lives on the shared region objects through IsSelected, so the toolbar button, the mouse
 * and Space handlers, and the status line all read and write the same flags. The bottom buttons
 * collect the checked regions of the shown group. They then split them to files one by one, merge
 * them into one PDF, or rasterize each region to a page of a print job.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DwgViewer.App.ViewModels;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;

namespace DwgViewer.App.Views;

/// <summary>
/// Window that lets the user pick sheet regions of the current drawing and export or print them,
/// working against the view model's region list, entities and plot settings.
/// </summary>
public sealed class CadMultiSheetManagerWindow : Window
{
    /// <summary>
    /// Source of regions, entities, layers, file path and plot settings; every export and the paper
    /// and plot-style combos read or write through it.
    /// </summary>
    private readonly Cad2DViewModel _vm;
    private readonly DataGrid _sheetGrid;
    private readonly ComboBox _blockGroupCombo;
    private readonly Button _toggleSelectAllBtn;
    private readonly ComboBox _paperCombo;
    private readonly ComboBox _plotStyleCombo;
    private readonly TextBlock _statusText;
    /// <summary>
    /// Regions of the currently chosen block group only, and the grid's ItemsSource; it holds the
    /// same objects as the view model's list, so checking a row sets IsSelected on the shared
    /// region.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<CadBlockSheetRegion> _displayedSheets = new();

    /// <summary>
    /// Builds the four grid rows (header, controls, sheet grid, actions) in order and wires every
    /// handler before the block group combo is filled at the end.
    /// </summary>
    public CadMultiSheetManagerWindow(Window owner, Cad2DViewModel vm)
    {
        _vm = vm;
        Owner = owner;
        // Runs before any control is built, so the grouping at the end of the constructor and the
        // filter both read the region list as it stands after this call.
        DwgViewer.Engine.Services.Cad2DEngineService.RefreshSheetRegionsFromLiveEntities(_vm.BlockSheetRegions, _vm.Entities, _vm.CurrentFilePath);
        Title = "🗂 다중 시트 분할 · PDF 변환";
        Width = 920;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));
        Foreground = Brushes.White;

        var mainGrid = new Grid { Margin = new Thickness(16) };
        // Row 0 holds the title texts; rows 1 to 3 are assigned explicitly with Grid.SetRow below.
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Controls
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Data grid
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Bottom actions

        // 1. Header Section
        var headerStack = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        headerStack.Children.Add(new TextBlock
        {
            Text = "🗂 블록 도곽 기준 다중 시트 분할 · PDF 변환",
            FontSize = 16,
            FontWeight = FontWeights.Bold
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = "도면 블록명 그룹별로 시트를 선택하여 통합 PDF, 개별 PDF 분할, CAD 분할 및 일괄 인쇄를 수행합니다.",
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            Margin = new Thickness(0, 3, 0, 0)
        });
        mainGrid.Children.Add(headerStack);

        // 2. Control Toolset
        var controlsGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var filterStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        filterStack.Children.Add(new TextBlock
        {
            Text = "블록명:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            FontWeight = FontWeights.SemiBold
        });
        // Choosing a group here replaces the grid contents; the handler below must be attached
        // before InitializeBlockGroupCombo sets the first selection, or the initial list would
        // stay empty.
        _blockGroupCombo = DwgViewer.App.Common.Controls.CommonUiFactory.CreateComboBox(
            width: 195,
            toolTip: "감지된 도면 테두리 블록명 그룹을 선택하면 해당 블록명의 도면만 목록에 표시됩니다");
        _blockGroupCombo.Margin = new Thickness(0, 0, 8, 0);
        _blockGroupCombo.SelectionChanged += (_, _) => ApplyBlockGroupFilter();
        filterStack.Children.Add(_blockGroupCombo);

        _toggleSelectAllBtn = CadLayerManagerWindow.CreateStyledButton("☐ 전체 해제", Color.FromRgb(51, 65, 85), Brushes.White);
        _toggleSelectAllBtn.MinWidth = 96;
        _toggleSelectAllBtn.Margin = new Thickness(0, 0, 8, 0);
        _toggleSelectAllBtn.ToolTip = "현재 표시된 블록 그룹의 전체 도면을 일괄 선택하거나 해제합니다";
        _toggleSelectAllBtn.Click += (_, _) =>
        {
            // An empty group counts as not all checked, so the click targets true but the loop has
            // nothing to change. Otherwise it unchecks everything when all rows are checked, and
            // checks everything in any mixed or unchecked state.
            bool allChecked = _displayedSheets.Count > 0 && _displayedSheets.All(s => s.IsSelected);
            bool targetState = !allChecked;
            foreach (var s in _displayedSheets) s.IsSelected = targetState;
            // Refresh makes the grid re-read the rows so the check boxes show the new IsSelected
            // values; the null check covers the grid field, which is assigned later in the
            // constructor than this handler.
            _sheetGrid?.Items.Refresh();
            UpdateSelectionStatusText();
        };
        filterStack.Children.Add(_toggleSelectAllBtn);

        var addRegionBtn = CadLayerManagerWindow.CreateStyledButton("📐 영역 추가", Color.FromRgb(180, 83, 9), Color.FromRgb(254, 243, 199));
        addRegionBtn.ToolTip = "도면 화면에서 마우스 드래그로 출력/분할 영역을 직접 지정하여 추가합니다";
        addRegionBtn.Click += (_, _) =>
        {
            // Sets the view model flag before switching to the PLOTWIN tool, then closes this
            // window so the drag happens on the drawing view.
            _vm.ReopenMultiSheetDialogAfterWindowPick = true;
            _vm.ActivateToolByName("PLOTWIN");
            Close();
        };
        filterStack.Children.Add(addRegionBtn);

        controlsGrid.Children.Add(filterStack);

        var paperAndPlotStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        paperAndPlotStack.Children.Add(new TextBlock
        {
            Text = "용지:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225))
        });
        _paperCombo = DwgViewer.App.Common.Controls.CommonUiFactory.CreateComboBox(
            width: 120,
            toolTip: null);
        // Item order is the contract: index 0 means A3 and index 1 means A4, both here and in
        // every export method that tests SelectedIndex == 0.
        _paperCombo.ItemsSource = new[] { "A3 (420×297)", "A4 (297×210)" };
        _paperCombo.SelectedIndex = _vm.IsPlotA3Paper ? 0 : 1;
        _paperCombo.Margin = new Thickness(0, 0, 12, 0);
        // Writes the paper choice straight back to the view model, so it persists after the window
        // closes.
        _paperCombo.SelectionChanged += (_, _) => _vm.IsPlotA3Paper = _paperCombo.SelectedIndex == 0;
        paperAndPlotStack.Children.Add(_paperCombo);

        paperAndPlotStack.Children.Add(new TextBlock
        {
            Text = $"플롯 ({_vm.PlotStyleModeBadgeText}):",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225))
        });
        // Falls back to the engine service's list when the view model has no plot styles loaded.
        var availableStyles = _vm.AvailablePlotStyles.Count > 0 ? _vm.AvailablePlotStyles : DwgViewer.Engine.Services.CadPlotStyleService.GetAvailablePlotStyles();
        var plotNames = availableStyles.Select(p => p.FileName).ToList();
        
        // Keeps only styles matching the current mode, .ctb for color-dependent and .stb
        // otherwise; if none match, the whole list is offered instead of an empty combo.
        var targetExt = _vm.IsColorDependentPlotStyle ? ".ctb" : ".stb";
        var sameModeNames = plotNames.Where(f => f.EndsWith(targetExt, StringComparison.OrdinalIgnoreCase)).ToList();
        if (sameModeNames.Count == 0) sameModeNames = plotNames.ToList();
        
        _plotStyleCombo = DwgViewer.App.Common.Controls.CommonUiFactory.CreateComboBox(
            width: 145,
            toolTip: null);
        _plotStyleCombo.ItemsSource = sameModeNames;
        // Preference order: the view model's current style (case-insensitive), then the first name
        // starting with "monochrome", then the first entry; with an empty list nothing is
        // selected.
        _plotStyleCombo.SelectedItem = sameModeNames.FirstOrDefault(f => string.Equals(f, _vm.SelectedPlotStyleFileName, StringComparison.OrdinalIgnoreCase))
            ?? sameModeNames.FirstOrDefault(f => f.StartsWith("monochrome", StringComparison.OrdinalIgnoreCase))
            ?? sameModeNames.FirstOrDefault();
        _plotStyleCombo.SelectionChanged += (_, _) =>
        {
            // Ignores null or blank selections so the view model's style is never cleared.
            if (_plotStyleCombo.SelectedItem is string sel && !string.IsNullOrWhiteSpace(sel))
                _vm.SelectedPlotStyleFileName = sel;
        };
        paperAndPlotStack.Children.Add(_plotStyleCombo);

        Grid.SetColumn(paperAndPlotStack, 2);
        controlsGrid.Children.Add(paperAndPlotStack);

        Grid.SetRow(controlsGrid, 1);
        mainGrid.Children.Add(controlsGrid);

        // 3. DataGrid
        _sheetGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            RowBackground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(23, 32, 51)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            RowHeight = 32,
            ColumnHeaderHeight = 32,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            ItemsSource = _displayedSheets
        };

        _sheetGrid.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
        {
            Setters =
            {
                new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(15, 23, 42))),
                new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(148, 163, 184))),
                new Setter(Control.FontWeightProperty, FontWeights.SemiBold),
                new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4))
            }
        };

        // Checkbox column
        var checkColumn = new DataGridTemplateColumn
        {
            Header = "선택",
            Width = 55
        };
        // The check box cell is built from a FrameworkElementFactory; it binds two-way to
        // IsSelected and cannot take focus, so keyboard focus stays on the grid for the Space
        // handler.
        var checkFactory = new FrameworkElementFactory(typeof(CheckBox));
        checkFactory.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding("IsSelected") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        checkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        checkFactory.SetValue(UIElement.FocusableProperty, false);
        // The preview handler does the toggling itself and marks the event handled, so the check
        // box's own click toggle never runs on top of it.
        checkFactory.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnSheetCheckBoxMouseDown));
        checkColumn.CellTemplate = new DataTemplate { VisualTree = checkFactory };
        _sheetGrid.Columns.Add(checkColumn);

        // Space toggles every highlighted row to the opposite of the first highlighted row's
        // state. For example, rows A (checked) and B (unchecked) highlighted with A first both end
        // up unchecked.
        _sheetGrid.PreviewKeyDown += (sender, e) =>
        {
            if (e.Key == Key.Space && _sheetGrid.SelectedItems.Count > 0)
            {
                // Leaves Space alone while a text cell is being edited, so typing a space into
                // PartNo or DrawingTitle still works.
                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
                    return;

                var items = _sheetGrid.SelectedItems.OfType<CadBlockSheetRegion>().ToList();
                if (items.Count > 0)
                {
                    bool targetState = !items[0].IsSelected;
                    foreach (var item in items)
                        item.IsSelected = targetState;
                    UpdateSelectionStatusText();
                    e.Handled = true;
                }
            }
        };

        _sheetGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "순번",
            Binding = new System.Windows.Data.Binding("Index"),
            IsReadOnly = true,
            Width = 55
        });

        _sheetGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "블록명",
            Binding = new System.Windows.Data.Binding("BlockName"),
            IsReadOnly = true,
            Width = 140
        });

        // Editable; the value is written back on each keystroke and becomes the first choice for
        // the split file name.
        _sheetGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "파일명 (도번)",
            Binding = new System.Windows.Data.Binding("PartNo") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 160
        });

        // Editable; used as the file-name fallback when PartNo is blank.
        _sheetGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "도면명 / 표제란",
            Binding = new System.Windows.Data.Binding("DrawingTitle") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });

        _sheetGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "영역 크기",
            Binding = new System.Windows.Data.Binding("SizeSummary"),
            IsReadOnly = true,
            Width = 185
        });

        _sheetGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "객체 수",
            Binding = new System.Windows.Data.Binding("EntityCount"),
            IsReadOnly = true,
            Width = 75
        });

        Grid.SetRow(_sheetGrid, 2);
        mainGrid.Children.Add(_sheetGrid);

        // 4. Bottom Area
        var bottomGrid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _statusText = new TextBlock
        {
            Text = string.Empty,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            VerticalAlignment = VerticalAlignment.Center
        };
        bottomGrid.Children.Add(_statusText);

        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal };

        // The CAD split button exists only outside read-only viewer mode; the split method repeats
        // this check for non-PDF output.
        if (!_vm.IsReadOnlyViewerMode)
        {
            var splitLocalBtn = CadLayerManagerWindow.CreateStyledButton("✂ CAD 분할", Color.FromRgb(37, 99, 235), Brushes.White);
            splitLocalBtn.Margin = new Thickness(0, 0, 8, 0);
            splitLocalBtn.ToolTip = "체크된 도면 영역을 개별 DWG/DXF 파일로 로컬 PC에 분할 저장합니다";
            splitLocalBtn.Click += async (s, e) => await SplitSelectedSheetsToIndividualFilesAsync(false);
            buttonPanel.Children.Add(splitLocalBtn);
        }

        var splitPdfBtn = CadLayerManagerWindow.CreateStyledButton("📄 PDF 분할", Color.FromRgb(14, 116, 144), Brushes.White);
        splitPdfBtn.Margin = new Thickness(0, 0, 8, 0);
        splitPdfBtn.ToolTip = "체크된 도면 영역을 개별 PDF 파일로 로컬 PC에 분할 저장합니다";
        splitPdfBtn.Click += async (s, e) => await SplitSelectedSheetsToIndividualFilesAsync(true);
        buttonPanel.Children.Add(splitPdfBtn);

        var mergedPdfBtn = CadLayerManagerWindow.CreateStyledButton("📚 통합 PDF", Color.FromRgb(124, 58, 237), Brushes.White);
        mergedPdfBtn.Margin = new Thickness(0, 0, 8, 0);
        mergedPdfBtn.ToolTip = "체크된 도면 영역들을 하나의 다중 페이지 PDF 파일로 병합 저장합니다";
        mergedPdfBtn.Click += async (s, e) => await ExportSelectedSheetsToMergedPdfAsync();
        buttonPanel.Children.Add(mergedPdfBtn);

        var batchPrintBtn = CadLayerManagerWindow.CreateStyledButton("🖨 일괄 인쇄", Color.FromRgb(16, 185, 129), Brushes.White);
        batchPrintBtn.ToolTip = "체크된 도면 영역들을 프린터로 일괄 출력합니다";
        batchPrintBtn.Click += (s, e) => BatchPrintSelectedSheets();
        buttonPanel.Children.Add(batchPrintBtn);

        Grid.SetColumn(buttonPanel, 1);
        bottomGrid.Children.Add(buttonPanel);

        Grid.SetRow(bottomGrid, 3);
        mainGrid.Children.Add(bottomGrid);

        // Must run last because the filter it triggers updates the status text and toggle button,
        // which are created above.
        InitializeBlockGroupCombo();

        Content = mainGrid;
    }

    /// <summary>
    /// Maps null, empty or whitespace names to one placeholder group and trims the rest, so " TB1 "
    /// and "TB1" land in the same group.
    /// </summary>
    private static string NormalizeBlockName(string? blockName) =>
        string.IsNullOrWhiteSpace(blockName) ? "(이름 없음)" : blockName.Trim();

    /// <summary>
    /// Combo box item for one block group; ToString returns the display text, so a combo box that
    /// renders items by ToString shows the name with its sheet count.
    /// </summary>
    private sealed record BlockGroupFilterItem(string BlockName, int SheetCount)
    {
        public string DisplayText => $"{BlockName} ({SheetCount}매)";

        public override string ToString() => DisplayText;
    }

    /// <summary>
    /// Groups regions by normalized name, ignoring case; the group key keeps the casing of the
    /// first region met. For example, three "TB" and one "tb" become one item "TB" with count 4.
    /// Groups are sorted by count descending, then by name.
    /// </summary>
    private void InitializeBlockGroupCombo()
    {
        var groupItems = _vm.BlockSheetRegions
            .GroupBy(s => NormalizeBlockName(s.BlockName), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new BlockGroupFilterItem(g.Key, g.Count()))
            .ToList();

        _blockGroupCombo.ItemsSource = groupItems;
        if (groupItems.Count > 0)
        {
            // Setting the index on fresh items raises SelectionChanged, which runs
            // ApplyBlockGroupFilter through the constructor's handler.
            _blockGroupCombo.SelectedIndex = 0;
        }
        else
        {
            // With no regions no selection change fires, so the filter is called directly to empty
            // the list and set the status line and button.
            ApplyBlockGroupFilter();
        }
    }

    /// <summary>
    /// Rebuilds the displayed list from scratch in the view model's order, using the same
    /// normalization and case-insensitive comparison as the grouping, so each region matches
    /// exactly one group. With no selected group, the list stays empty.
    /// </summary>
    private void ApplyBlockGroupFilter()
    {
        _displayedSheets.Clear();

        if (_blockGroupCombo.SelectedItem is BlockGroupFilterItem selectedFilter)
        {
            foreach (var sheet in _vm.BlockSheetRegions)
            {
                var normalized = NormalizeBlockName(sheet.BlockName);
                if (string.Equals(normalized, selectedFilter.BlockName, StringComparison.OrdinalIgnoreCase))
                {
                    _displayedSheets.Add(sheet);
                }
            }
        }

        UpdateSelectionStatusText();
    }

    /// <summary>
    /// Handles a mouse press on a row's check box before the check box sees it and computes the new
    /// state from the clicked row.
    /// </summary>
    private void OnSheetCheckBoxMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not CheckBox chk || chk.DataContext is not CadBlockSheetRegion clickedSheet)
            return;

        bool targetState = !clickedSheet.IsSelected;

        // If multiple rows are highlighted and the clicked checkbox belongs to one of them, toggle all highlighted rows
        if (_sheetGrid.SelectedItems.Count > 1 &&
            _sheetGrid.SelectedItems.Contains(clickedSheet))
        {
            foreach (CadBlockSheetRegion s in _sheetGrid.SelectedItems.OfType<CadBlockSheetRegion>())
            {
                s.IsSelected = targetState;
            }
        }
        else
        {
            clickedSheet.IsSelected = targetState;
        }

        UpdateSelectionStatusText();
        e.Handled = true; // prevents row selection clear or edit click toggle conflicts
    }

    /// <summary>
    /// Recomputes the counts of the shown group and switches the toggle button between its two
    /// labels and colors. The button shows the uncheck-all label only when the group is non-empty
    /// and every row is checked.
    /// </summary>
    private void UpdateSelectionStatusText()
    {
        int total = _displayedSheets.Count;
        int selected = _displayedSheets.Count(s => s.IsSelected);
        
        bool isAllSelected = total > 0 && selected == total;
        // The null checks keep this safe if it runs while controls are still being assigned.
        if (_toggleSelectAllBtn != null)
        {
            _toggleSelectAllBtn.Content = isAllSelected ? "☐ 전체 해제" : "☑ 전체 선택";
            _toggleSelectAllBtn.Background = new SolidColorBrush(isAllSelected ? Color.FromRgb(51, 65, 85) : Color.FromRgb(37, 99, 235));
        }

        if (_statusText != null)
        {
            var blockName = (_blockGroupCombo?.SelectedItem as BlockGroupFilterItem)?.BlockName ?? "-";
            // Shows the chosen group name, or "-" with no group, and the shown, checked and total
            // detected counts.
            _statusText.Text = $"블록 [{blockName}] {total}매 중 선택 {selected}매 (전체 감지 {_vm.BlockSheetRegions.Count}매)";
        }
    }

    /// <summary>
    /// Returns only the checked rows of the currently shown group; checked rows in other groups are
    /// ignored. On an empty result it shows a notice, and every caller stops when the count is
    /// zero.
    /// </summary>
    private List<CadBlockSheetRegion> GetSelectedRegions()
    {
        var selected = _displayedSheets.Where(s => s.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("출력하거나 분할할 도면 시트를 1개 이상 체크해 주세요.", "시트 선택 안내", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        return selected;
    }

    /// <summary>
    /// Exports each checked region to its own file, PDF when asPdf is true and otherwise DWG or
    /// DXF. The save dialog only supplies the output folder and extension; each file name is built
    /// per region.
    /// </summary>
    private async Task SplitSelectedSheetsToIndividualFilesAsync(bool asPdf)
    {
        // Repeats the read-only guard for CAD output; PDF splitting is allowed in any mode.
        if (!asPdf && _vm.IsReadOnlyViewerMode)
            return;
        var selected = GetSelectedRegions();
        if (selected.Count == 0) return;

        // Uses the drawing's file name without extension as the base, or "Drawing" when there is
        // no path.
        var baseTitle = Path.GetFileNameWithoutExtension(_vm.CurrentFilePath);
        if (string.IsNullOrWhiteSpace(baseTitle)) baseTitle = "Drawing";

        var saveDlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = asPdf
                ? "분할된 개별 PDF 파일들을 저장할 로컬 폴더 및 기준 파일명 지정"
                : "분할된 개별 CAD(DWG/DXF) 파일들을 저장할 로컬 폴더 및 확장자 지정",
            FileName = asPdf ? $"{baseTitle}_Sheet01.pdf" : $"{baseTitle}_Sheet01.dwg",
            InitialDirectory = DwgViewer.Engine.Common.SafeCadFileHelper.GetDefaultLocalSaveDirectory(),
            Filter = asPdf
                ? "PDF 도면 (*.pdf)|*.pdf"
                : "AutoCAD DWG 도면 (*.dwg)|*.dwg|AutoCAD DXF 도면 (*.dxf)|*.dxf"
        };

        if (saveDlg.ShowDialog(this) != true) return;

        // Rejects any folder starting with two backslashes (a UNC network path) before anything is
        // written.
        string outDir = Path.GetDirectoryName(saveDlg.FileName)
            ?? DwgViewer.Engine.Common.SafeCadFileHelper.GetDefaultLocalSaveDirectory();
        if (outDir.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("분할 파일은 사용자 로컬 PC 폴더에만 저장할 수 있습니다.",
                "로컬 저장 안내", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The chosen file's extension applies to every part, so choosing the DXF filter makes all
        // parts DXF.
        string baseExt = Path.GetExtension(saveDlg.FileName);
        if (string.IsNullOrWhiteSpace(baseExt))
            baseExt = asPdf ? ".pdf" : ".dwg";

        // Stops when the helper reports that the chosen path conflicts with the original or a
        // server location; its message is shown as is.
        if (DwgViewer.Engine.Common.SafeCadFileHelper.IsProtectedOriginalOrServerPath(
                saveDlg.FileName, _vm.CurrentFilePath, out string protectMessage))
        {
            MessageBox.Show(protectMessage, "원본 보호 안내", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reads the paper choice from this window's combo box rather than from the view model.
        bool isA3 = _paperCombo.SelectedIndex == 0;
        // Style falls back to the view model's value, then to "monochrome.ctb".
        string selectedStyle = _plotStyleCombo.SelectedItem as string ?? _vm.SelectedPlotStyleFileName ?? "monochrome.ctb";
        // Monochrome unless the style name contains "acad". For example, "acad.ctb" gives color
        // and "monochrome.ctb" gives monochrome.
        bool useMonochrome = !selectedStyle.Contains("acad", StringComparison.OrdinalIgnoreCase);

        // Reads the visible layers once, so every part uses the same layer set.
        var visibleLayers = _vm.GetVisibleLayerSet();
        var exportedPaths = new List<string>();

        foreach (var r in selected)
        {
            // Name priority: PartNo, then DrawingTitle, then base title plus the two-digit sheet
            // index.
            string partFileBase = !string.IsNullOrWhiteSpace(r.PartNo)
                ? r.PartNo.Trim()
                : (!string.IsNullOrWhiteSpace(r.DrawingTitle) ? r.DrawingTitle.Trim() : $"{baseTitle}_Sheet{r.Index:D2}");

            // Replaces every character that is invalid in a file name with '_', so a title such as
            // "A/B" becomes "A_B".
            foreach (char c in Path.GetInvalidFileNameChars())
                partFileBase = partFileBase.Replace(c, '_');

            // Always appends the region index, so two sheets sharing a PartNo still get different
            // files. For example, PartNo "A-101", Index 3 and ".pdf" give "A-101_03.pdf".
            string partPath = Path.Combine(outDir, $"{partFileBase}_{r.Index:D2}{baseExt}");

            if (asPdf)
            {
                // Width equal to height counts as landscape, so square regions print landscape.
                bool isLandscape = r.Bounds.Width >= r.Bounds.Height;
                // Exports run one at a time; each await finishes before the next region starts.
                await _vm.EngineService.ExportPlotToLocalPdfAsync(
                    partPath,
                    _vm.CurrentFilePath,
                    _vm.Entities,
                    visibleLayers,
                    r.Bounds,
                    useMonochrome,
                    _vm.IsLineWeightEnabled,
                    isA3,
                    isLandscape,
                    100,
                    true,
                    selectedStyle);
            }
            else
            {
                // CAD parts pass all layers and the part item rather than the visible layer set
                // used for PDF.
                await _vm.EngineService.ExportSheetRegionToLocalCadFileAsync(
                    partPath,
                    _vm.CurrentFilePath,
                    r.Bounds,
                    _vm.AllLayers,
                    _vm.Entities,
                    _vm.PartItem);
            }

            exportedPaths.Add(partPath);
            // Progress uses the number finished so far against the checked count, for example
            // "(2/5)".
            _statusText.Text = $"분할 저장 진행 중... ({exportedPaths.Count}/{selected.Count})";
        }

        // The notification is sent once, after the loop, with the count, the folder and every
        // written path.
        DwgViewer.App.Cli.ElectronIpcNotifier.EmitSheetsExported(exportedPaths.Count, outDir, exportedPaths);
        _statusText.Text = $"총 {exportedPaths.Count}개 도면 분할 저장 완료: {outDir}";
        MessageBox.Show($"선택한 {exportedPaths.Count}개의 도면이 로컬 폴더에 개별 파일로 분할 저장되었습니다:\n{outDir}",
            "시트 분할 완료", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Renders all checked regions of the shown group into one multi-page PDF, one page per region
    /// in list order.
    /// </summary>
    private async Task ExportSelectedSheetsToMergedPdfAsync()
    {
        var selected = GetSelectedRegions();
        if (selected.Count == 0) return;

        var baseTitle = Path.GetFileNameWithoutExtension(_vm.CurrentFilePath);
        if (string.IsNullOrWhiteSpace(baseTitle)) baseTitle = "MultiSheet";

        // The helper supplies a default name with the sheet count; a blank result is treated as a
        // cancel.
        var mergedPdfPath = DwgViewer.App.Common.UiFileDialogHelper.PromptSafeLocalSavePath(
            $"{baseTitle}_통합_{selected.Count}매.pdf",
            "PDF 문서 (*.pdf)|*.pdf",
            "선택한 도면들을 다중 페이지 PDF로 로컬 PC에 저장",
            _vm.CurrentFilePath);

        if (string.IsNullOrWhiteSpace(mergedPdfPath)) return;

        bool isA3 = _paperCombo.SelectedIndex == 0;
        string selectedStyle = _plotStyleCombo.SelectedItem as string ?? _vm.SelectedPlotStyleFileName ?? "monochrome.ctb";
        bool useMonochrome = !selectedStyle.Contains("acad", StringComparison.OrdinalIgnoreCase);
        // Paper, style, monochrome and layer settings are derived exactly as in the split export.
        var visibleLayers = _vm.GetVisibleLayerSet();

        await _vm.EngineService.ExportSheetRegionsToMultiPagePdfAsync(
            mergedPdfPath,
            _vm.CurrentFilePath,
            _vm.Entities,
            visibleLayers,
            selected,
            useMonochrome,
            _vm.IsLineWeightEnabled,
            isA3,
            selectedStyle);

        // Sends the notification with the source path, the PDF path and the page count after the
        // export completes.
        DwgViewer.App.Cli.ElectronIpcNotifier.EmitPdfExported(_vm.CurrentFilePath, mergedPdfPath, selected.Count);
        _statusText.Text = $"통합 PDF 저장 완료 ({selected.Count}페이지): {mergedPdfPath}";
        MessageBox.Show($"선택한 {selected.Count}개의 도면이 다중 페이지 PDF로 저장되었습니다:\n{mergedPdfPath}",
            "통합 PDF 저장 완료", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Rasterizes each checked region into an image page of a FixedDocument and sends all pages to
    /// the chosen printer as one job. Rendering happens only after the print dialog is confirmed.
    /// </summary>
    private void BatchPrintSelectedSheets()
    {
        var selected = GetSelectedRegions();
        if (selected.Count == 0) return;

        var printDlg = new System.Windows.Controls.PrintDialog();
        if (printDlg.ShowDialog() != true) return;

        bool isA3 = _paperCombo.SelectedIndex == 0;
        string selectedStyle = _plotStyleCombo.SelectedItem as string ?? _vm.SelectedPlotStyleFileName ?? "monochrome.ctb";
        bool useMonochrome = !selectedStyle.Contains("acad", StringComparison.OrdinalIgnoreCase);
        var visibleLayers = _vm.GetVisibleLayerSet();

        FixedDocument doc = new FixedDocument();
        foreach (var item in selected)
        {
            // Orientation is decided per sheet, so one job can mix landscape and portrait pages.
            bool isLandscape = item.Bounds.Width >= item.Bounds.Height;
            // Bitmap size depends on paper and orientation: A3 is 3508×2480 landscape or 2480×3508
            // portrait, and A4 is 2480×1748 landscape or 1748×2480 portrait.
            int w = isA3 ? (isLandscape ? 3508 : 2480) : (isLandscape ? 2480 : 1748);
            int h = isA3 ? (isLandscape ? 2480 : 3508) : (isLandscape ? 1748 : 2480);

            // Paper size in millimetres follows the same orientation swap, for example 420×297 for
            // A3 landscape.
            double paperWidthMm = isA3 ? (isLandscape ? 420.0 : 297.0) : (isLandscape ? 297.0 : 210.0);
            double paperHeightMm = isA3 ? (isLandscape ? 297.0 : 420.0) : (isLandscape ? 210.0 : 297.0);

            using var bmp = Cad2DEngineService.RenderPlotBitmap(
                _vm.Entities,
                visibleLayers,
                item.Bounds,
                w,
                h,
                useMonochrome,
                _vm.IsLineWeightEnabled,
                true,
                100,
                paperWidthMm,
                false,
                selectedStyle);

            // Turns the Skia bitmap into PNG bytes so WPF can decode them into a BitmapImage.
            using var image = SkiaSharp.SKImage.FromBitmap(bmp);
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using var ms = new MemoryStream(data.ToArray());
            var wpfBmp = new System.Windows.Media.Imaging.BitmapImage();
            wpfBmp.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the image stays valid after the
            // using blocks dispose the stream at the end of this iteration. Freeze makes it
            // read-only.
            wpfBmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            wpfBmp.StreamSource = ms;
            wpfBmp.EndInit();
            wpfBmp.Freeze();

            // Converts millimetres to WPF units of 1/96 inch. For example, A3 landscape gives
            // 420/25.4×96 ≈ 1587.4 by 297/25.4×96 ≈ 1122.5, and Stretch.Fill scales the bitmap to
            // exactly that page.
            double pageW = paperWidthMm / 25.4 * 96.0;
            double pageH = paperHeightMm / 25.4 * 96.0;
            var page = new FixedPage { Width = pageW, Height = pageH, Background = System.Windows.Media.Brushes.White };
            var img = new System.Windows.Controls.Image { Source = wpfBmp, Width = pageW, Height = pageH, Stretch = System.Windows.Media.Stretch.Fill };
            page.Children.Add(img);

            // A FixedPage must be wrapped in a PageContent through IAddChild before the document
            // accepts it.
            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            doc.Pages.Add(content);
        }

        // Prints all pages as one job whose name carries the sheet count.
        printDlg.PrintDocument(doc.DocumentPaginator, $"DwgViewer_BatchPlot_{selected.Count}Sheets");
        _statusText.Text = $"선택 도면 {selected.Count}개 일괄 인쇄 전송 완료";
    }
}
