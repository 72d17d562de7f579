/*
 * Builds, in code, a modal dialog that edits a CAD array command's settings: either a rectangular
 * grid (columns, rows and spacings) or a polar layout (centre, item count, fill angle and item
 * rotation). The window writes into the CadArrayParameters object it was given, not a copy, so the
 * caller reads the results back from the same instance. Two mode chips choose which settings panel
 * is shown. OK and the centre-pick button both parse the text boxes into Parameters and close with
 * a true DialogResult, and RequestPickCenterPoint tells these two outcomes apart. Cancel closes
 * with false and parses nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DwgViewer.App.Common.Controls;
using DwgViewer.Engine.Models;

namespace DwgViewer.App.Views;

public sealed class CadArrayDialogWindow : Window
{
    /// <summary>
    /// Text boxes are read only by SyncUiToParameters. Until then, typed text has no effect on
    /// Parameters.
    /// </summary>
    private readonly TextBox _txtCols;
    private readonly TextBox _txtRows;
    private readonly TextBox _txtColSpacing;
    private readonly TextBox _txtRowSpacing;
    private readonly TextBox _txtCenterX;
    private readonly TextBox _txtCenterY;
    private readonly TextBox _txtPolarCount;
    private readonly TextBox _txtFillAngle;
    private readonly CheckBox _chkRotateItems;
    /// <summary>
    /// Exactly one of the two panels is visible at a time, as set by switchMode.
    /// </summary>
    private readonly Border _rectPanel;
    private readonly Border _polarPanel;

    /// <summary>
    /// Holds the caller's own instance. Field edits land here only after a sync, but a mode chip
    /// click changes Mode at once, even if the dialog is then cancelled.
    /// </summary>
    public CadArrayParameters Parameters { get; }
    /// <summary>
    /// True only when the dialog closed through the centre-pick button. The caller should then let
    /// the user pick a point instead of building the array.
    /// </summary>
    public bool RequestPickCenterPoint { get; private set; }

    public CadArrayDialogWindow(CadArrayParameters initialParams, int selectedCount)
    {
        // Members are later assigned through this property, which compiles only because
        // CadArrayParameters is a reference type. So the caller's object receives every change.
        Parameters = initialParams;

        Title = $"배열 (ARRAY) — 선택 객체 {selectedCount}개";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = CommonUiFactory.BrushFromHex("#0F172A");
        Foreground = CommonUiFactory.BrushFromHex("#F8FAFC");

        var root = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };

        var chipsGrid = new UniformGrid
        {
            Columns = 2,
            Margin = new Thickness(0, 0, 0, 14)
        };

        var btnRectMode = CommonUiFactory.CreateFilterChipToggleButton("▦ 사각 배열 (행·열)", height: 34);
        var btnPolarMode = CommonUiFactory.CreateFilterChipToggleButton("◎ 원형 배열 (회전)", height: 34);
        btnRectMode.Margin = new Thickness(0, 0, 4, 0);
        btnPolarMode.Margin = new Thickness(4, 0, 0, 0);

        chipsGrid.Children.Add(btnRectMode);
        chipsGrid.Children.Add(btnPolarMode);
        root.Children.Add(chipsGrid);

        _rectPanel = new Border
        {
            Background = CommonUiFactory.BrushFromHex("#1E293B"),
            BorderBrush = CommonUiFactory.BrushFromHex("#334155"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 14)
        };

        // Uses three columns (star, 12 px gap, star) and three rows (auto, 10 px gap, auto). The
        // fields therefore go in cells (0,0), (0,2), (2,0) and (2,2), and the gap row and column
        // stay empty.
        var rectGrid = new Grid();
        rectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        rectGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rectGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rectGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
        rectGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _txtCols = CommonUiFactory.CreateTextBox(initialParams.Columns.ToString(), "열 개수 (가로 방향 반복 수)");
        _txtRows = CommonUiFactory.CreateTextBox(initialParams.Rows.ToString(), "행 개수 (세로 방향 반복 수)");
        _txtColSpacing = CommonUiFactory.CreateTextBox(initialParams.ColumnSpacing.ToString(), "열 간격 ΔX (mm, 음수 입력 시 좌측 방향)");
        _txtRowSpacing = CommonUiFactory.CreateTextBox(initialParams.RowSpacing.ToString(), "행 간격 ΔY (mm, 음수 입력 시 하단 방향)");

        AddLabeledField(rectGrid, 0, 0, "열 개수 (X)", _txtCols);
        AddLabeledField(rectGrid, 0, 2, "행 개수 (Y)", _txtRows);
        AddLabeledField(rectGrid, 2, 0, "열 간격 ΔX (mm)", _txtColSpacing);
        AddLabeledField(rectGrid, 2, 2, "행 간격 ΔY (mm)", _txtRowSpacing);

        _rectPanel.Child = rectGrid;
        root.Children.Add(_rectPanel);

        _polarPanel = new Border
        {
            Background = CommonUiFactory.BrushFromHex("#1E293B"),
            BorderBrush = CommonUiFactory.BrushFromHex("#334155"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 14)
        };

        var polarStack = new StackPanel();

        // Fields sit in columns 0 and 2, and the auto-width column 4 holds the pick button after
        // an 8 px gap.
        var centerRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        centerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        centerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        centerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        centerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        centerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Values are shown unrounded (12.345 stays 12.345), so syncing the untouched text back
        // keeps the stored value, such as a picked centre point.
        _txtCenterX = CommonUiFactory.CreateTextBox(initialParams.CenterX.ToString(), "회전 중심점 X 좌표");
        _txtCenterY = CommonUiFactory.CreateTextBox(initialParams.CenterY.ToString(), "회전 중심점 Y 좌표");
        var btnPickCenter = CommonUiFactory.CreateActionButton("🎯 중심점 지정", "도면 위에서 회전 중심점을 마우스로 직접 클릭합니다");
        // Bottom alignment lines the button up with the text boxes, which sit below their labels.
        btnPickCenter.VerticalAlignment = VerticalAlignment.Bottom;
        btnPickCenter.Click += (_, _) =>
        {
            // Syncs first, so values typed before picking survive the round trip through the
            // drawing. The mode is then forced to Polar because a centre point matters only there.
            SyncUiToParameters();
            Parameters.Mode = CadArrayMode.Polar;
            RequestPickCenterPoint = true;
            // Setting DialogResult on a window opened with ShowDialog already ends the dialog, and
            // the caller sees true, just as it does for OK.
            DialogResult = true;
            Close();
        };

        AddLabeledField(centerRow, 0, 0, "중심 X", _txtCenterX);
        AddLabeledField(centerRow, 0, 2, "중심 Y", _txtCenterY);
        Grid.SetColumn(btnPickCenter, 4);
        centerRow.Children.Add(btnPickCenter);
        polarStack.Children.Add(centerRow);

        var countRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        countRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        countRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        countRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _txtPolarCount = CommonUiFactory.CreateTextBox(initialParams.PolarCount.ToString(), "원형 배치 총 항목 수 (원본 포함)");
        _txtFillAngle = CommonUiFactory.CreateTextBox(initialParams.FillAngleDeg.ToString(), "채우기 각도 (360°=전체 원, 음수=시계방향)");

        AddLabeledField(countRow, 0, 0, "항목 수", _txtPolarCount);
        AddLabeledField(countRow, 0, 2, "채우기 각도 (°)", _txtFillAngle);
        polarStack.Children.Add(countRow);

        _chkRotateItems = CommonUiFactory.CreateCheckBox("배열 시 객체 회전", initialParams.RotateItems);
        polarStack.Children.Add(_chkRotateItems);

        _polarPanel.Child = polarStack;
        root.Children.Add(_polarPanel);

        // A single routine keeps the stored mode, both chip check states and both panel
        // visibilities consistent. Toggle buttons would otherwise flip on their own, and a second
        // click would uncheck the active chip.
        var switchMode = (CadArrayMode mode) =>
        {
            Parameters.Mode = mode;
            btnRectMode.IsChecked = mode == CadArrayMode.Rectangular;
            btnPolarMode.IsChecked = mode == CadArrayMode.Polar;
            _rectPanel.Visibility = mode == CadArrayMode.Rectangular ? Visibility.Visible : Visibility.Collapsed;
            _polarPanel.Visibility = mode == CadArrayMode.Polar ? Visibility.Visible : Visibility.Collapsed;
        };
        btnRectMode.Click += (_, _) => switchMode(CadArrayMode.Rectangular);
        btnPolarMode.Click += (_, _) => switchMode(CadArrayMode.Polar);

        // Applies the starting mode. Without this call, both panels would be visible and neither
        // chip would be checked.
        switchMode(initialParams.Mode);

        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var btnOk = CommonUiFactory.CreatePrimaryButton("배열 생성", "설정한 조건으로 배열 복사본을 생성합니다 (Enter)", height: 34, padding: new Thickness(18, 0, 18, 0));
        // IsDefault makes Enter press this button from any field.
        btnOk.IsDefault = true;
        btnOk.Margin = new Thickness(0, 0, 8, 0);
        btnOk.Click += (_, _) =>
        {
            // A false result would keep the dialog open for correction.
            if (!SyncUiToParameters())
            {
                return;
            }

            DialogResult = true;
            Close();
        };

        var btnCancel = CommonUiFactory.CreateActionButton("취소", "배열 명령을 취소합니다 (ESC)", height: 34, padding: new Thickness(14, 0, 14, 0));
        // IsCancel makes Esc press this button. The handler also sets DialogResult to false
        // explicitly.
        btnCancel.IsCancel = true;
        btnCancel.Click += (_, _) =>
        {
            DialogResult = false;
            Close();
        };

        actionPanel.Children.Add(btnOk);
        actionPanel.Children.Add(btnCancel);
        root.Children.Add(actionPanel);

        Content = root;
    }

    /// <summary>
    /// Stacks a small grey label above the editor and places the pair in the given grid cell. The
    /// caller must already have defined that row and column.
    /// </summary>
    private static void AddLabeledField(Grid parent, int row, int col, string label, UIElement editor)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = CommonUiFactory.BrushFromHex("#94A3B8"),
            Margin = new Thickness(0, 0, 0, 4)
        });
        stack.Children.Add(editor);

        Grid.SetRow(stack, row);
        Grid.SetColumn(stack, col);
        parent.Children.Add(stack);
    }

    /// <summary>
    /// Each text box is parsed on its own with the current culture. Text that fails to parse leaves
    /// the previous value unchanged, so one bad entry does not reset the other settings.
    /// </summary>
    private bool SyncUiToParameters()
    {
        if (int.TryParse(_txtCols.Text.Trim(), out int cols))
        {
            // Limits the column count to the range 1 to 200. For example, 0 becomes 1 and 500
            // becomes 200. Rows use the same limits.
            Parameters.Columns = Math.Clamp(cols, 1, 200);
        }

        if (int.TryParse(_txtRows.Text.Trim(), out int rows))
        {
            Parameters.Rows = Math.Clamp(rows, 1, 200);
        }

        if (double.TryParse(_txtColSpacing.Text.Trim(), out double dx))
        {
            // Spacings are not limited, so a negative value repeats copies to the left or
            // downward, as the hints say.
            Parameters.ColumnSpacing = dx;
        }

        if (double.TryParse(_txtRowSpacing.Text.Trim(), out double dy))
        {
            Parameters.RowSpacing = dy;
        }

        if (double.TryParse(_txtCenterX.Text.Trim(), out double cx))
        {
            Parameters.CenterX = cx;
        }

        if (double.TryParse(_txtCenterY.Text.Trim(), out double cy))
        {
            Parameters.CenterY = cy;
        }

        if (int.TryParse(_txtPolarCount.Text.Trim(), out int polarCount))
        {
            // Needs at least 2 items (the hint says the count includes the original) and at most
            // 360. For example, 1 becomes 2.
            Parameters.PolarCount = Math.Clamp(polarCount, 2, 360);
        }

        if (double.TryParse(_txtFillAngle.Text.Trim(), out double fillAngle))
        {
            // The angle is kept as typed, sign included. The hint says 360 fills a whole circle
            // and a negative value runs clockwise.
            Parameters.FillAngleDeg = fillAngle;
        }

        // A null, or indeterminate, check state counts as false.
        Parameters.RotateItems = _chkRotateItems.IsChecked == true;

        return true;
    }
}
