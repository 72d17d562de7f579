/*
 * Edits object-snap settings through a dialog. The constructor copies the view model's master
 * switch and eight snap-mode flags into checkboxes, and the select-all and clear-all buttons
 * change only those checkboxes. The view model is written only when OK or Enter runs, so the
 * checkboxes act as a draft that Cancel or Escape throws away.
 */
using System.Windows;
using System.Windows.Input;
using DwgViewer.App.ViewModels;

namespace DwgViewer.App.Views;

public partial class CadOsnapSettingsWindow : Window
{
    /// <summary>
    /// The dialog writes its results straight into this shared instance instead of returning
    /// values.
    /// </summary>
    private readonly Cad2DViewModel _viewModel;

    public CadOsnapSettingsWindow(Cad2DViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;

        // 뷰모델의 현재 OSNAP 상태를 복사하여 UI에 반영
        MasterOsnapCheckBox.IsChecked = _viewModel.IsOsnapEnabled;
        EndpointCheck.IsChecked = _viewModel.OsnapEndpoint;
        MidpointCheck.IsChecked = _viewModel.OsnapMidpoint;
        CenterCheck.IsChecked = _viewModel.OsnapCenter;
        QuadrantCheck.IsChecked = _viewModel.OsnapQuadrant;
        IntersectionCheck.IsChecked = _viewModel.OsnapIntersection;
        PerpendicularCheck.IsChecked = _viewModel.OsnapPerpendicular;
        TangentCheck.IsChecked = _viewModel.OsnapTangent;
        NodeCheck.IsChecked = _viewModel.OsnapNode;
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // This also turns the master switch on, so after OK every mode is active.
        MasterOsnapCheckBox.IsChecked = true;
        EndpointCheck.IsChecked = true;
        MidpointCheck.IsChecked = true;
        CenterCheck.IsChecked = true;
        QuadrantCheck.IsChecked = true;
        IntersectionCheck.IsChecked = true;
        PerpendicularCheck.IsChecked = true;
        TangentCheck.IsChecked = true;
        NodeCheck.IsChecked = true;
    }

    /// <summary>
    /// Unlike select-all, this leaves the master switch as it is and clears only the eight modes.
    /// </summary>
    private void ClearAllButton_Click(object sender, RoutedEventArgs e)
    {
        EndpointCheck.IsChecked = false;
        MidpointCheck.IsChecked = false;
        CenterCheck.IsChecked = false;
        QuadrantCheck.IsChecked = false;
        IntersectionCheck.IsChecked = false;
        PerpendicularCheck.IsChecked = false;
        TangentCheck.IsChecked = false;
        NodeCheck.IsChecked = false;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // UI 변경사항을 뷰모델에 즉시 반영
        _viewModel.IsOsnapEnabled = MasterOsnapCheckBox.IsChecked ?? false;
        _viewModel.OsnapEndpoint = EndpointCheck.IsChecked ?? false;
        _viewModel.OsnapMidpoint = MidpointCheck.IsChecked ?? false;
        _viewModel.OsnapCenter = CenterCheck.IsChecked ?? false;
        _viewModel.OsnapQuadrant = QuadrantCheck.IsChecked ?? false;
        _viewModel.OsnapIntersection = IntersectionCheck.IsChecked ?? false;
        _viewModel.OsnapPerpendicular = PerpendicularCheck.IsChecked ?? false;
        _viewModel.OsnapTangent = TangentCheck.IsChecked ?? false;
        _viewModel.OsnapNode = NodeCheck.IsChecked ?? false;

        // The on/off text reads the master switch after it has been assigned above.
        _viewModel.StatusMessage = $"객체 스냅(OSNAP) 설정 적용됨 ({(_viewModel.IsOsnapEnabled ? "켜짐" : "꺼짐")})";

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so the window sees the key before the focused control does, and
        // Handled stops it reaching that control.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter runs the OK path even when the Cancel button has focus.
            OkButton_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }
}
