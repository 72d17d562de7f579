/*
 * Wraps a text box whose Enter key and clear button both pass the current text to a bound command.
 * The search text binds two-way by default, so the owner sees each edit without extra binding
 * setup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DwgViewer.App.Common.Controls;

/// <summary>
/// 공용 단일 검색 텍스트 입력 상자
/// </summary>
public partial class CommonSearchBox : UserControl
{
    public static readonly DependencyProperty SearchTextProperty =
        DependencyProperty.Register("SearchText", typeof(string), typeof(CommonSearchBox), 
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register("Placeholder", typeof(string), typeof(CommonSearchBox), 
            new PropertyMetadata("검색어 입력 후 Enter 또는 [검색] 클릭..."));

    public static readonly DependencyProperty SearchCommandProperty =
        DependencyProperty.Register("SearchCommand", typeof(ICommand), typeof(CommonSearchBox), new PropertyMetadata(null));

    public CommonSearchBox()
    {
        InitializeComponent();
    }

    public string SearchText
    {
        get => (string)GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public ICommand SearchCommand
    {
        get => (ICommand)GetValue(SearchCommandProperty);
        set => SetValue(SearchCommandProperty, value);
    }

    private void InnerTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Return)
        {
            ExecuteSearch();
            // Marking the key handled keeps Enter from reaching parent elements.
            e.Handled = true;
        }
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing also runs the search with an empty string, so the owner can reset its results.
        // Focus then returns to the text box for the next query.
        SearchText = string.Empty;
        ExecuteSearch();
        InnerTextBox.Focus();
    }

    private void ExecuteSearch()
    {
        // Does nothing when no command is bound or when CanExecute returns false for the current
        // text.
        if (SearchCommand?.CanExecute(SearchText) == true)
        {
            SearchCommand.Execute(SearchText);
        }
    }
}
