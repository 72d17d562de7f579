/*
 * Shows a print preview of a 2D CAD drawing and lets the user choose printer, plot style, paper,
 * orientation, plot area, scale and copies, then either saves a PDF or prints. Each setting change
 * goes through RenderPreviewSheet, which reads the controls into a CadPrintOptions, works out the
 * plot bounds, renders a bitmap with Cad2DEngineService and refreshes the labels. PDF export and
 * printing read the controls again instead of reusing the preview. The _isInitializing flag stops
 * renders until the constructor has set every field and control. Results go back to the caller
 * through DialogResult, SelectedOptions, PrintSummaryReport and PickWindowRequested.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DwgViewer.App.Cli;
using DwgViewer.App.Common;
using DwgViewer.Engine.Common;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;
using Microsoft.Win32;
using SkiaSharp;

namespace DwgViewer.App.Views
{
    public partial class CadPrintPreviewWindow : Window
    {
        private readonly IReadOnlyList<CadRenderEntity> _entities;
        /// <summary>
        /// The caller's set is stored as passed and handed to every preview, PDF and print render
        /// call.
        /// </summary>
        private readonly HashSet<string> _visibleLayers;
        /// <summary>
        /// When the caller's extents are invalid, a 0,0 to 420,297 box is used, matching the A3
        /// landscape sheet size used in RenderPreviewSheet.
        /// </summary>
        private readonly CadBoundingBox2D _extentsBounds;
        private readonly CadBoundingBox2D _currentViewBounds;
        /// <summary>
        /// Used only when it has a value and that value is valid; otherwise Window mode falls back
        /// to the extents.
        /// </summary>
        private readonly CadBoundingBox2D? _customWindowBounds;
        private readonly string _documentTitle;
        private readonly string? _originalFilePath;
        private readonly Cad2DEngineService _engineService;

        /// <summary>
        /// Set together with DialogResult false, so the caller must check this flag to tell a
        /// window-pick request apart from a plain cancel.
        /// </summary>
        public bool PickWindowRequested { get; private set; }
        /// <summary>
        /// Stays empty unless a PDF export or a print finishes without an exception.
        /// </summary>
        public string PrintSummaryReport { get; private set; } = string.Empty;

        /// <summary>
        /// Kept between 1 and 99 by the copy buttons.
        /// </summary>
        private int _copies = 1;
        /// <summary>
        /// Overwritten by each RenderPreviewSheet. OnPrintExecuteClick sizes the printed page from
        /// these values, so they hold the paper size of the latest preview.
        /// </summary>
        private double _currentPaperWidthMm = 420;
        private double _currentPaperHeightMm = 297;
        /// <summary>
        /// While true, RenderPreviewSheet and OnCustomScaleTextChanged return early, so setting
        /// control values in the constructor triggers no render before all fields and selections
        /// are ready.
        /// </summary>
        private bool _isInitializing = true;

        /// <summary>
        /// Replaced on every preview render, so the caller reads the options that were last
        /// previewed.
        /// </summary>
        public CadPrintOptions SelectedOptions { get; private set; } = new CadPrintOptions();

        public CadPrintPreviewWindow(
            IReadOnlyList<CadRenderEntity> entities,
            HashSet<string> visibleLayers,
            CadBoundingBox2D extentsBounds,
            CadBoundingBox2D currentViewBounds,
            CadBoundingBox2D? customWindowBounds,
            bool initialUseWindow,
            bool initialMonochrome,
            bool initialShowLineWeights,
            bool initialIsA3,
            string documentTitle,
            string? originalFilePath,
            Cad2DEngineService engineService,
            string initialPlotStyleFileName = "GALLARIO.ctb",
            bool isColorDependentPlotStyle = true)
        {
            // Must run before any named control is used below, because it creates those controls.
            InitializeComponent();

            _entities = entities;
            _visibleLayers = visibleLayers;
            _extentsBounds = extentsBounds.IsValid ? extentsBounds : new CadBoundingBox2D(0, 0, 420, 297);
            // The view falls back to the already-validated extents, so every bounds field except
            // the custom window is valid after construction.
            _currentViewBounds = currentViewBounds.IsValid ? currentViewBounds : _extentsBounds;
            _customWindowBounds = customWindowBounds;
            // The title becomes part of the PDF file name and the print job name, so a blank title
            // is replaced by a fixed default.
            _documentTitle = string.IsNullOrWhiteSpace(documentTitle) ? "DwgViewer_Plot" : documentTitle;
            _originalFilePath = originalFilePath;
            _engineService = engineService;

            string plotStyleTypeLabel = isColorDependentPlotStyle ? "CTB 색상종속 플롯" : "STB 명명된 플롯";
            // The N0 format adds group separators, for example 12345 entities shown as "12,345".
            DocumentTitleText.Text = $"{_documentTitle} — 2D CAD 플롯 미리보기 ({plotStyleTypeLabel} · 객체 {_entities.Count:N0}개)";

            // 1. 프린터 목록 로드
            var printers = PrinterHelper.GetInstalledPrinterNames(out string defaultPrinter);
            PrinterComboBox.ItemsSource = printers;
            // Selects the name reported as the default printer among the installed printer names.
            PrinterComboBox.SelectedItem = defaultPrinter;

            // 2. 플롯 스타일 테이블 로드 (.ctb / .stb 자동 감지 및 타입 필터링)
            var styles = CadPlotStyleService.GetAvailablePlotStyles();
            // Limits the list to tables of the same kind as the drawing's plot style type.
            string targetExt = isColorDependentPlotStyle ? ".ctb" : ".stb";
            var filteredStyles = styles.Where(p => p.FileName.EndsWith(targetExt, StringComparison.OrdinalIgnoreCase)).ToList();

            // 혹시 필터링 결과가 없으면 (설정 오류 방지) 전체 목록 폴백
            if (filteredStyles.Count == 0)
            {
                filteredStyles = styles.ToList();
            }

            PlotStyleComboBox.ItemsSource = filteredStyles;

            // The computed name is used only when the caller passes a blank name, because the
            // parameter default is not blank. For example, a colour-dependent style with
            // initialMonochrome false resolves to "acad.ctb".
            string targetStyle = !string.IsNullOrWhiteSpace(initialPlotStyleFileName)
                ? initialPlotStyleFileName
                : (isColorDependentPlotStyle ? (initialMonochrome ? "GALLARIO.ctb" : "acad.ctb") : "GALLARIO.stb");

            // The plot style is chosen in order: an exact name match, then any GALLARIO table,
            // then the first table in the list. It can still be null when no tables are available.
            var initialStyle = filteredStyles.FirstOrDefault(p => string.Equals(p.FileName, targetStyle, StringComparison.OrdinalIgnoreCase))
                               ?? filteredStyles.FirstOrDefault(p => p.FileName.StartsWith("GALLARIO", StringComparison.OrdinalIgnoreCase))
                               ?? filteredStyles.FirstOrDefault();
            // A null selection here is handled later by the file-name fallback in
            // CollectCurrentOptions.
            PlotStyleComboBox.SelectedItem = initialStyle;

            // 3. 초기 옵션 라디오 상태 세팅
            LineWeightCheckBox.IsChecked = initialShowLineWeights;
            // CollectCurrentOptions maps index 0 to A3 and any other index to A4.
            PaperSizeComboBox.SelectedIndex = initialIsA3 ? 0 : 1; // 0: A3, 1: A4

            // 창 설정 범위가 있으면 기본 선택 유지용
            if (initialUseWindow && _customWindowBounds.HasValue && _customWindowBounds.Value.IsValid)
            {
                AreaWindowRadio.IsChecked = true;
            }
            else
            {
                AreaExtentsRadio.IsChecked = true;
            }

            // The flag is cleared and one render is requested explicitly, because every render
            // requested during setup returned early.
            _isInitializing = false;
            RenderPreviewSheet();
        }

        /// <summary>
        /// Reads the current control state into a new CadPrintOptions. Area mode is tested in the
        /// order View, Window, then Extents, so Extents is the result when neither of the first two
        /// radios is checked.
        /// </summary>
        private CadPrintOptions CollectCurrentOptions()
        {
            var areaMode = AreaViewRadio.IsChecked == true ? CadPlotAreaMode.View
                : (AreaWindowRadio.IsChecked == true ? CadPlotAreaMode.Window : CadPlotAreaMode.Extents);

            var scaleMode = ScaleCustomRadio.IsChecked == true ? CadPlotScaleMode.CustomRatio : CadPlotScaleMode.FitToPaper;
            // Text that does not parse as a double keeps 100 percent, so "abc" gives 100.
            double customScale = 100.0;
            if (double.TryParse(CustomScaleTextBox.Text, out double parsedScale))
            {
                // Parsed values are clamped to 5 through 500, for example "1000" becomes 500 and
                // "2" becomes 5.
                customScale = Math.Clamp(parsedScale, 5.0, 500.0);
            }

            // Falls back first to the combo box's SelectedValue and then to a fixed default name,
            // so the result is never null.
            string selectedStyleFileName = (PlotStyleComboBox.SelectedItem as CadPlotStyleTable)?.FileName
                                           ?? PlotStyleComboBox.SelectedValue as string ?? "GALLARIO.ctb";

            // Monochrome output is inferred only from the style file name containing "GALLARIO" or
            // "mono". The contents of the table are not consulted.
            bool useMonochrome = selectedStyleFileName.Contains("GALLARIO", StringComparison.OrdinalIgnoreCase)
                                 || selectedStyleFileName.Contains("mono", StringComparison.OrdinalIgnoreCase);

            // The bounds are needed here only to decide automatic orientation; the range label is
            // discarded.
            var plotBounds = ResolvePlotBounds(areaMode, out _);

            bool isAutoOrientation = OrientAutoRadio.IsChecked == true;
            bool isLandscape;
            if (isAutoOrientation)
            {
                // Landscape is chosen when the width is at least the height, so a square area
                // prints landscape and a 300 × 200 area also prints landscape.
                isLandscape = plotBounds.Width >= plotBounds.Height;
            }
            else
            {
                isLandscape = OrientLandscapeRadio.IsChecked == true;
            }

            return new CadPrintOptions
            {
                PrinterName = PrinterComboBox.SelectedItem as string ?? "Microsoft Print to PDF",
                Copies = _copies,
                UseMonochromeCtb = useMonochrome,
                SelectedPlotStyleFileName = selectedStyleFileName,
                ShowLineWeights = LineWeightCheckBox.IsChecked == true,
                PaperSizeCode = PaperSizeComboBox.SelectedIndex == 0 ? "A3" : "A4",
                IsAutoOrientation = isAutoOrientation,
                IsLandscape = isLandscape,
                AreaMode = areaMode,
                ScaleMode = scaleMode,
                CustomScalePercent = customScale
            };
        }

        /// <summary>
        /// Returns the drawing area for the given mode and a label describing it for the preview
        /// text.
        /// </summary>
        private CadBoundingBox2D ResolvePlotBounds(CadPlotAreaMode mode, out string rangeLabel)
        {
            if (mode == CadPlotAreaMode.View)
            {
                rangeLabel = "현재 뷰 (View)";
                // Needs no validity check, because the constructor already replaced an invalid
                // view with the extents.
                return _currentViewBounds;
            }

            // Window mode falls back to the extents while no valid window has been picked.
            if (mode == CadPlotAreaMode.Window && _customWindowBounds.HasValue && _customWindowBounds.Value.IsValid)
            {
                var box = _customWindowBounds.Value;
                rangeLabel = $"창 지정 (Window, {box.Width:0.0} × {box.Height:0.0} mm)";
                return box;
            }

            // Covers Extents mode and Window mode when no valid window is available.
            rangeLabel = "도면 범위 (Extents)";
            return _extentsBounds;
        }

        /// <summary>
        /// Rebuilds the preview image and every summary label from the current controls. All
        /// setting handlers call it, and it returns immediately while the constructor is still
        /// running.
        /// </summary>
        private void RenderPreviewSheet()
        {
            if (_isInitializing)
            {
                return;
            }

            var options = CollectCurrentOptions();
            SelectedOptions = options;

            bool isA3 = options.PaperSizeCode == "A3";
            // Sizes are in millimetres and the short side is swapped in for portrait, so A4
            // portrait gives 210 × 297.
            double paperSizeX = isA3 ? 420.0 : 297.0;
            double paperSizeY = isA3 ? 297.0 : 210.0;

            _currentPaperWidthMm = options.IsLandscape ? paperSizeX : paperSizeY;
            _currentPaperHeightMm = options.IsLandscape ? paperSizeY : paperSizeX;

            var plotBounds = ResolvePlotBounds(options.AreaMode, out string rangeLabel);

            int renderWidth = 1120;
            int renderHeight = 792;
            // The preview bitmap has a fixed size, with width and height swapped for portrait.
            int bitmapW = options.IsLandscape ? renderWidth : renderHeight;
            int bitmapH = options.IsLandscape ? renderHeight : renderWidth;

            bool fitToPaper = options.ScaleMode == CadPlotScaleMode.FitToPaper;

            // The margin guide is drawn only in the preview; the print path passes false.
            using var skBitmap = Cad2DEngineService.RenderPlotBitmap(
                _entities,
                _visibleLayers,
                plotBounds,
                bitmapW,
                bitmapH,
                options.UseMonochromeCtb,
                options.ShowLineWeights,
                fitToPaper,
                options.CustomScalePercent,
                paperWidthMm: _currentPaperWidthMm,
                drawMarginGuide: true,
                plotStyleFileName: options.SelectedPlotStyleFileName);

            PreviewSheetImage.Source = ConvertSkBitmapToBitmapImage(skBitmap);

            // The fit percentage shown in the header is computed here, assuming 92 percent of each
            // paper side is printable. Each bounds side is floored at 1 to avoid dividing by zero.
            double printableWidthMm = _currentPaperWidthMm * 0.92;
            double printableHeightMm = _currentPaperHeightMm * 0.92;
            double fitWidthRatio = printableWidthMm / Math.Max(1.0, plotBounds.Width);
            double fitHeightRatio = printableHeightMm / Math.Max(1.0, plotBounds.Height);
            // Example: A3 landscape gives a 386.4 × 273.24 mm printable area. For 1000 × 500
            // bounds the ratios are 0.3864 and 0.5465, so the smaller one gives 38.64 percent,
            // shown as "38.6".
            double computedFit = Math.Min(fitWidthRatio, fitHeightRatio) * 100.0;

            // In custom mode the clamped percent from the text box is shown instead.
            double displayScale = fitToPaper ? computedFit : options.CustomScalePercent;
            string orientationLabel = options.IsAutoOrientation
                ? (options.IsLandscape ? "가로 (자동)" : "세로 (자동)")
                : (options.IsLandscape ? "가로" : "세로");

            string plotStyleFileName = options.SelectedPlotStyleFileName;
            TargetPaperBadgeText.Text = $"{options.PaperSizeCode} {orientationLabel}";
            SheetSpecHeaderText.Text = $"{_currentPaperWidthMm:0.0} × {_currentPaperHeightMm:0.0} mm  ·  비율: {displayScale:0.#}%  ·  스타일: {plotStyleFileName}";
            PlotRangeSpecText.Text = $"출력 범위: {rangeLabel}";

            TopDimensionText.Text = $"{_currentPaperWidthMm:0.0} mm";
            LeftDimensionText.Text = $"{_currentPaperHeightMm:0.0} mm";
            PrintSummaryFooterText.Text = $"출력 예정: [{options.PrinterName}] {options.PaperSizeCode} {orientationLabel} × {options.Copies}부 (플롯 스타일: {plotStyleFileName})";

            // The sheet border is resized because the orientation or paper size may have changed
            // its aspect ratio.
            UpdateSheetPreviewBorderSize();
        }

        /// <summary>
        /// Encodes the Skia bitmap as PNG in memory and decodes it into a WPF BitmapImage.
        /// </summary>
        private static BitmapImage ConvertSkBitmapToBitmapImage(SKBitmap skBmp)
        {
            using var skImage = SKImage.FromBitmap(skBmp);
            using var data = skImage.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new MemoryStream(data.ToArray());

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the stream when the
            // method returns does not affect the image.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            // Freezing makes the image read-only and usable from threads other than the one that
            // created it.
            bitmapImage.Freeze();
            return bitmapImage;
        }

        /// <summary>
        /// Scales the on-screen paper border to the largest size that keeps the paper's aspect
        /// ratio inside the stage, after 80 and 48 DIP of padding.
        /// </summary>
        private void UpdateSheetPreviewBorderSize()
        {
            double availableWidth = PreviewStageGrid.ActualWidth - 80;
            double availableHeight = PreviewStageGrid.ActualHeight - 48;

            // Skips resizing before layout, when ActualWidth and ActualHeight are still 0, and
            // whenever the stage leaves 100 DIP or less.
            if (availableWidth <= 100 || availableHeight <= 100 || _currentPaperWidthMm <= 1 || _currentPaperHeightMm <= 1)
            {
                return;
            }

            // Example: 800 × 600 available for A3 landscape gives factors 1.905 and 2.020. Using
            // 1.905 produces an 800 × 565 border after flooring.
            double scaleFactor = Math.Min(availableWidth / _currentPaperWidthMm, availableHeight / _currentPaperHeightMm);

            // Each side is floored to whole DIPs and kept at least 160.
            PaperSheetBorder.Width = Math.Max(160, Math.Floor(_currentPaperWidthMm * scaleFactor));
            PaperSheetBorder.Height = Math.Max(160, Math.Floor(_currentPaperHeightMm * scaleFactor));
        }

        private void PreviewStageGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize only re-fits the border; the bitmap is not rendered again.
            UpdateSheetPreviewBorderSize();
        }

        private void OnSettingControlChanged(object sender, SelectionChangedEventArgs e)
        {
            RenderPreviewSheet();
        }

        private void OnSettingCheckChanged(object sender, RoutedEventArgs e)
        {
            RenderPreviewSheet();
        }

        /// <summary>
        /// Loads a .ctb or .stb file chosen by the user and selects it for the preview.
        /// </summary>
        private void OnImportExternalPlotStyleClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "외부 AutoCAD 플롯 스타일 테이블 (.ctb / .stb) 불러오기",
                Filter = "AutoCAD 플롯 스타일 (*.ctb;*.stb)|*.ctb;*.stb|색상 종속 플롯 스타일 (*.ctb)|*.ctb|명명된 플롯 스타일 (*.stb)|*.stb"
            };

            if (dlg.ShowDialog(this) == true && File.Exists(dlg.FileName))
            {
                // A null result means the file could not be parsed, and the user is warned.
                var imported = CadPlotStyleService.LoadExternalPlotStyleFile(dlg.FileName);
                if (imported != null)
                {
                    // The list is reloaded unfiltered here, unlike in the constructor, so tables
                    // of both kinds appear after an import.
                    var styles = CadPlotStyleService.GetAvailablePlotStyles();
                    PlotStyleComboBox.ItemsSource = styles;
                    // The imported table is matched by file name. If no match is found the
                    // selection is null, and CollectCurrentOptions falls back to its default name.
                    PlotStyleComboBox.SelectedItem = styles.FirstOrDefault(p => string.Equals(p.FileName, imported.FileName, StringComparison.OrdinalIgnoreCase));
                    RenderPreviewSheet();
                }
                else
                {
                    MessageBox.Show("선택한 플롯 스타일 파일을 해석할 수 없습니다.", "플롯 스타일 불러오기 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Typing a scale switches to custom scale mode.
        /// </summary>
        private void OnCustomScaleTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }

            if (ScaleCustomRadio.IsChecked != true)
            {
                // Returns right after checking the radio without rendering here; once the radio is
                // already checked, later edits render directly.
                ScaleCustomRadio.IsChecked = true;
                return;
            }

            RenderPreviewSheet();
        }

        private void OnDecreaseCopiesClick(object sender, RoutedEventArgs e)
        {
            // Never goes below 1; the re-render updates the footer's copy count.
            _copies = Math.Max(1, _copies - 1);
            CopiesValueText.Text = _copies.ToString();
            RenderPreviewSheet();
        }

        private void OnIncreaseCopiesClick(object sender, RoutedEventArgs e)
        {
            // Never goes above 99, the same upper limit applied to the print ticket.
            _copies = Math.Min(99, _copies + 1);
            CopiesValueText.Text = _copies.ToString();
            RenderPreviewSheet();
        }

        private void OnPickWindowAreaClick(object sender, RoutedEventArgs e)
        {
            // The dialog closes as cancelled, and this flag tells the caller the user wants to
            // pick a window area.
            PickWindowRequested = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Saves the plot as a PDF using options read fresh from the controls. Exceptions from the
        /// awaited export are caught below, so this async void handler handles its own errors.
        /// </summary>
        private async void OnExportPdfClick(object sender, RoutedEventArgs e)
        {
            var options = CollectCurrentOptions();
            var plotBounds = ResolvePlotBounds(options.AreaMode, out _);

            string plotName = _documentTitle + "_PLOT.pdf";
            string? localPdfPath = UiFileDialogHelper.PromptSafeLocalSavePath(
                plotName,
                "PDF 도면 문서 (*.pdf)|*.pdf",
                "2D CAD 플롯(PDF) 로컬 PC 저장",
                _originalFilePath);

            // Cancelling the save prompt returns before the wait cursor is set.
            if (string.IsNullOrWhiteSpace(localPdfPath))
            {
                return;
            }

            Cursor = Cursors.Wait;
            try
            {
                // The export receives paper size and orientation as flags rather than the
                // millimetre sizes used for the preview.
                await _engineService.ExportPlotToLocalPdfAsync(
                    localPdfPath,
                    _originalFilePath,
                    _entities,
                    _visibleLayers,
                    plotBounds,
                    options.UseMonochromeCtb,
                    options.ShowLineWeights,
                    isA3Paper: options.PaperSizeCode == "A3",
                    isLandscape: options.IsLandscape,
                    customScalePercent: options.CustomScalePercent,
                    fitToPaper: options.ScaleMode == CadPlotScaleMode.FitToPaper,
                    plotStyleFileName: options.SelectedPlotStyleFileName);

                ElectronIpcNotifier.EmitPdfExported(_originalFilePath, localPdfPath, 1);
                PrintSummaryReport = $"PDF 플롯 저장 완료: {Path.GetFileName(localPdfPath)} ({options.PaperSizeCode} {(options.IsLandscape ? "가로" : "세로")}, {options.SelectedPlotStyleFileName})";

                MessageBox.Show($"미리보기 설정 그대로 로컬 PC에 PDF 파일이 생성되었습니다:\n{localPdfPath}",
                    "PDF 저장 완료", MessageBoxButton.OK, MessageBoxImage.Information);

                // The dialog closes only after a successful save; after an error it stays open so
                // the user can retry.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                AppLogger.LogError("2D CAD 인쇄 미리보기에서 PDF 저장 실패", ex, "Cad2D", localPdfPath);
                MessageBox.Show($"PDF 저장 중 오류가 발생했습니다:\n{ex.Message}",
                    "PDF 저장 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Renders a high-resolution bitmap, puts it on a single FixedPage sized to the paper, and
        /// sends it to the selected printer. PrintDialog.ShowDialog is not called, so the job goes
        /// out without a further dialog.
        /// </summary>
        private void OnPrintExecuteClick(object sender, RoutedEventArgs e)
        {
            var options = CollectCurrentOptions();
            var plotBounds = ResolvePlotBounds(options.AreaMode, out _);

            Cursor = Cursors.Wait;

            try
            {
                var printDlg = new PrintDialog();

                try
                {
                    using var printServer = new LocalPrintServer();
                    // Local and connected queues are searched by full name or short name, ignoring
                    // case. If none matches, the PrintDialog's default queue stays in place.
                    var queue = printServer.GetPrintQueues(new[]
                    {
                        EnumeratedPrintQueueTypes.Local,
                        EnumeratedPrintQueueTypes.Connections
                    }).FirstOrDefault(q => string.Equals(q.FullName, options.PrinterName, StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(q.Name, options.PrinterName, StringComparison.OrdinalIgnoreCase));

                    if (queue != null)
                    {
                        printDlg.PrintQueue = queue;
                    }
                }
                catch (Exception printerEx)
                {
                    // A failed lookup is logged as a warning and printing continues on the default
                    // queue.
                    AppLogger.LogWarning($"2D CAD 프린터 큐 연결 실패 ({options.PrinterName}), 기본 프린터 사용", printerEx);
                }

                bool isA3 = options.PaperSizeCode == "A3";
                try
                {
                    // Any exception in this block is discarded, so the job still prints with
                    // whatever ticket values were set before it.
                    printDlg.PrintTicket.PageOrientation = options.IsLandscape
                        ? PageOrientation.Landscape
                        : PageOrientation.Portrait;
                    printDlg.PrintTicket.PageMediaSize = isA3
                        ? new PageMediaSize(PageMediaSizeName.ISOA3)
                        : new PageMediaSize(PageMediaSizeName.ISOA4);
                    printDlg.PrintTicket.CopyCount = Math.Clamp(options.Copies, 1, 99);
                }
                catch
                {
                }

                // Pixel sizes are given for landscape and swapped below for portrait; the image is
                // stretched to the page, so these values set only the print resolution.
                int pixelWidth = isA3 ? 3508 : 2480;
                int pixelHeight = isA3 ? 2480 : 1748;

                int bitmapW = options.IsLandscape ? pixelWidth : pixelHeight;
                int bitmapH = options.IsLandscape ? pixelHeight : pixelWidth;

                bool fitToPaper = options.ScaleMode == CadPlotScaleMode.FitToPaper;

                using var skBitmap = Cad2DEngineService.RenderPlotBitmap(
                    _entities,
                    _visibleLayers,
                    plotBounds,
                    bitmapW,
                    bitmapH,
                    options.UseMonochromeCtb,
                    options.ShowLineWeights,
                    fitToPaper,
                    options.CustomScalePercent,
                    paperWidthMm: _currentPaperWidthMm,
                    drawMarginGuide: false,
                    plotStyleFileName: options.SelectedPlotStyleFileName);

                BitmapImage wpfImage = ConvertSkBitmapToBitmapImage(skBitmap);
                // Converts millimetres to WPF units at 96 per inch, for example 210 mm becomes 210
                // / 25.4 × 96 ≈ 793.7.
                double paperWidthDip = (_currentPaperWidthMm / 25.4) * 96.0;
                double paperHeightDip = (_currentPaperHeightMm / 25.4) * 96.0;

                var fixedDocument = new FixedDocument();
                var fixedPage = new FixedPage
                {
                    Width = paperWidthDip,
                    Height = paperHeightDip,
                    Background = Brushes.White
                };

                var docImage = new Image
                {
                    Width = paperWidthDip,
                    Height = paperHeightDip,
                    Source = wpfImage,
                    Stretch = Stretch.Fill
                };
                RenderOptions.SetBitmapScalingMode(docImage, BitmapScalingMode.HighQuality);

                fixedPage.Children.Add(docImage);
                // The page is measured and arranged explicitly so its layout is complete before
                // the paginator reads it.
                fixedPage.Measure(new Size(paperWidthDip, paperHeightDip));
                fixedPage.Arrange(new Rect(0, 0, paperWidthDip, paperHeightDip));
                fixedPage.UpdateLayout();

                var pageContent = new PageContent();
                ((IAddChild)pageContent).AddChild(fixedPage);
                fixedDocument.Pages.Add(pageContent);

                // The document title is part of the print job name shown in the queue.
                printDlg.PrintDocument(fixedDocument.DocumentPaginator, $"GALLARIO_2DCAD_{_documentTitle}");

                string orientationLabel = options.IsLandscape ? "가로" : "세로";
                PrintSummaryReport = $"인쇄 완료: [{options.PrinterName}] {options.PaperSizeCode} {orientationLabel} × {options.Copies}부 ({options.SelectedPlotStyleFileName})";

                // Success closes the dialog; any exception above leaves it open after showing the
                // error.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                AppLogger.LogError("2D CAD 인쇄 실행 실패", ex, "Cad2D", _originalFilePath);
                MessageBox.Show($"프린터 인쇄 중 오류가 발생했습니다:\n{ex.Message}",
                    "2D CAD 인쇄 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Closes without printing or exporting and leaves PickWindowRequested false.
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape cancels exactly like the cancel button.
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter prints only when focus is not in a TextBox, so pressing Enter while
                // editing the scale does not start a print.
                if (Keyboard.FocusedElement is not TextBox)
                {
                    OnPrintExecuteClick(this, new RoutedEventArgs());
                    e.Handled = true;
                }
            }
        }
    }
}
