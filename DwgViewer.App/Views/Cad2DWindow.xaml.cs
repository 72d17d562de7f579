/*
 * Hosts an interactive 2D drafting canvas. The view model holds the drawing and command state;
 * this window turns mouse and keyboard input into world coordinates, passes them to view-model and
 * engine-service methods, and repaints the whole scene with SkiaSharp into a WriteableBitmap.
 * Every repaint goes through RenderCadViewport, and DrawCadScene draws the layers in a fixed order
 * from grid to cursor, so later overlays cover earlier ones. One view transform (view center, zoom
 * scale and canvas pixel size) is shared by WorldToScreen and ScreenToWorld and is changed only by
 * the zoom, pan and resize handlers. The mouse handlers keep small state machines for panning, box
 * selection, direct dragging and an inline text editor. The view model asks for redraws, zooms and
 * dialogs through events that are attached in the constructor and detached in Dispose.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DwgViewer.App.Cli;
using DwgViewer.App.Models;
using DwgViewer.App.ViewModels;
using DwgViewer.Engine.Common;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;
using SkiaSharp;

namespace DwgViewer.App.Views;

/// <summary>
/// 2D 제도 윈도우 코드 비하인드
/// </summary>
public partial class Cad2DWindow : Window, IDisposable
{
    /// <summary>
    /// Created in the constructor and also set as DataContext. Every handler reads drawing state
    /// from it, and its Request* events are the only path by which it asks this window to redraw,
    /// zoom or open dialogs.
    /// </summary>
    public Cad2DViewModel ViewModel { get; }

    /// <summary>
    /// Target of every render. It is replaced on each canvas size change and stays null until the
    /// first SizeChanged; while it is null, RenderCadViewport draws nothing.
    /// </summary>
    private WriteableBitmap? _canvasBitmap;
    /// <summary>
    /// Canvas size in whole pixels, 0 until the first SizeChanged. CanvasHostGrid_SizeChanged
    /// treats a 0 width as the first sizing, and ZoomToExtents defers itself while either side is
    /// 10 or less.
    /// </summary>
    private int _pixelWidth;
    private int _pixelHeight;

    // 캔버스 출력 설정 (px per mm)
    private double _viewCenterX = 210.0;
    /// <summary>
    /// With _viewCenterX, this is the world point drawn at the canvas center. Pan and wheel zoom
    /// move it, and ZoomToExtents sets it to the center of the extents or back to these starting
    /// values.
    /// </summary>
    private double _viewCenterY = 148.5;
    /// <summary>
    /// Screen pixels per world unit. Every world/screen conversion multiplies or divides by it, and
    /// every path that changes it clamps it to at least 0.01, so it is never zero or negative.
    /// </summary>
    private double _zoomScale = 2.5;

    // 팬 작동 상태
    private bool _isPanning = false;
    /// <summary>
    /// Screen position and view center at the moment the middle button went down. MouseMove
    /// computes the new center from these start values rather than adding per-move deltas, so
    /// rounding does not build up during a long pan.
    /// </summary>
    private Point _panStartScreen;
    /// <summary>
    /// Paired with _panStartCenterY. Both are written together in the middle-button branch of
    /// CanvasHostGrid_MouseDown.
    /// </summary>
    private double _panStartCenterX;
    private double _panStartCenterY;

    // 중클릭 더블클릭 판정용 마지막 중클릭 시각
    private DateTime _lastMiddleDownTime = DateTime.MinValue;

    // 걸치기/윈도우(Crossing/Window) 박스 선택(Box Selection) 추적 상태
    private bool _isBoxSelecting = false;
    /// <summary>
    /// Kept in world units and converted back to screen each time it is drawn or measured for the 6
    /// px release threshold.
    /// </summary>
    private CadPoint2D _boxSelectStartWorld;

    // 객체 직접 드래그 이동(Direct Object Dragging) 포착 상태
    private bool _isDirectDraggingSelection = false;
    /// <summary>
    /// The start point drives the 3.5 px drag threshold and the final ΔX/ΔY status text.
    /// _directDragLastWorld is the raw point of the previous move, so each move shifts entities
    /// only by the step since then.
    /// </summary>
    private CadPoint2D _directDragStartWorld;
    private CadPoint2D _directDragLastWorld;
    /// <summary>
    /// Set when the first real move pushes an undo snapshot. One drag therefore produces one undo
    /// step, and a click with no movement produces none.
    /// </summary>
    private bool _directDragUndoSaved = false;

    // 마우스 호버 상세 객체 좌표 표시용
    private bool _isMouseInCanvas = false;
    /// <summary>
    /// Last cursor position in CanvasHostGrid pixels. The crosshair, the dynamic prompt, the
    /// box-selection rectangle and FinishBoxSelection's crossing test read it.
    /// </summary>
    private Point _mouseScreenPos;

    // 캔버스 내 실시간 직접 문자 편집기(Inline Canvas Text Editor) 상태
    private bool _isInlineTextEditing = false;
    /// <summary>
    /// Re-entrancy guard raised while the editor is being committed or cancelled. A focus-loss
    /// event caused by collapsing the editor then returns early instead of committing a second
    /// time.
    /// </summary>
    private bool _isClosingInlineTextEditor = false;
    /// <summary>
    /// World anchor for the editor box. _editingTextEntity is the entity being edited, or null when
    /// new text is being typed.
    /// </summary>
    private CadPoint2D _inlineTextWorldPos;
    private CadRenderEntity? _editingTextEntity = null;

    // 현재 호버 및 추적 중인 오스냅 포인트와 프리뷰 수직 극좌표 프로브 상태
    private CadOsnapHit? _currentOsnapHit = null;
    /// <summary>
    /// Angle in degrees that polar tracking snapped to on the last mouse move. Null when no polar
    /// snap applied, which also suppresses the green guide ray in DrawCadScene.
    /// </summary>
    private double? _activePolarAngleDeg = null;

    // 실제 계산된 궤적 계산 스냅/극좌표 밸류 포인트 및 원본 월드 좌표
    private CadPoint2D _rawCursorWorld;
    /// <summary>
    /// _rawCursorWorld is the unmodified mouse position in world units and is used for hit tests
    /// and box corners. _effectiveCursorWorld has grid snap, osnap, ortho or polar applied, and
    /// command clicks and previews receive it.
    /// </summary>
    private CadPoint2D _effectiveCursorWorld;

    // 한글 폰트 (Skia용 맑은 고딕)
    private readonly SKTypeface _koreanTypeface;

    // Dispose 완료 플래그
    private bool _isDisposed = false;

    // 단축키로 열린 메뉴가 마우스 이벤트 →Close로 닫히지 않도록 참조 관리
    private ContextMenu? _activeOsnapContextMenu;

    // 다중 창 탭 라우팅을 위한 파일 열기 완료 신호
    private readonly TaskCompletionSource _initialLoadTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

    // 오스냅 메뉴 단축키: IME 한글 입력 상태에서도 동일하게 동작하도록 키 기준으로 매핑
    private static readonly Dictionary<Key, (CadOsnapMode Mode, string KorName)> OsnapShortcutMap = new()
    {
        [Key.E] = (CadOsnapMode.Endpoint, "끝점"),
        [Key.M] = (CadOsnapMode.Midpoint, "중간점"),
        [Key.C] = (CadOsnapMode.Center, "중심점"),
        [Key.G] = (CadOsnapMode.GeometricCenter, "기하중심"),
        [Key.N] = (CadOsnapMode.Node, "노드"),
        [Key.Q] = (CadOsnapMode.Quadrant, "사분점"),
        [Key.I] = (CadOsnapMode.Intersection, "교차점"),
        [Key.P] = (CadOsnapMode.Perpendicular, "직교점"),
        [Key.T] = (CadOsnapMode.Tangent, "접점"),
        [Key.R] = (CadOsnapMode.Nearest, "근처점"),
        [Key.O] = (CadOsnapMode.None, "스냅 끄기"),
    };

    /// <summary>
    /// MainWindow에서 호출되는 정적 요청 생성 생성자
    /// </summary>
    public Cad2DWindow(CliOptions cliOptions) : this(CreateInitialRequest(cliOptions), cliOptions)
    {
    }

    /// <summary>
    /// 신규 OpenDocumentRequest 요청을 영속적으로 수신할 수 있는 독립 생성자 (IPC 재사용 지원)
    /// </summary>
    public Cad2DWindow(OpenDocumentRequest request, CliOptions? cliOptions = null)
    {
        // Must run first: the named XAML elements used here and in every handler exist only after
        // it.
        InitializeComponent();

        // Each window creates its own view model, so documents and command state are not shared
        // between windows.
        ViewModel = new Cad2DViewModel();
        DataContext = ViewModel;

        // 맑은 고딕 한글 폰트 로딩
        _koreanTypeface = SKTypeface.FromFamilyName("Malgun Gothic", SKFontStyle.Normal) ?? SKTypeface.Default;

        // ViewModel 이벤트 triggers to Canvas render events
        ViewModel.RequestCanvasRedraw += RenderCadViewport;
        // Each subscription in this group has a matching removal in Dispose, so an event added
        // here must also be removed there.
        ViewModel.RequestZoomExtents += ZoomToExtents;
        ViewModel.RequestDirectPrintDialog += ExecuteDirectPrintDialog;
        ViewModel.RequestStartInlineTextEdit += StartInlineTextEditor;
        ViewModel.RequestOpenLayerManagerDialog += OpenLayerManagerDialog;
        ViewModel.RequestOpenDimStyleManagerDialog += OpenDimStyleManagerDialog;
        ViewModel.RequestOpenMultiSheetManagerDialog += OpenMultiSheetManagerDialog;
        ViewModel.RequestOpenArrayDialog += OpenArrayDialog;

        // Startup runs in Loaded so the canvas has been measured before ZoomToExtents. Each step
        // is awaited in order, and the finally block releases OpenFilesFromExternalIpcAsync and
        // OpenAdditionalFileInTabAsync whether a step succeeds or throws.
        Loaded += async (_, _) =>
        {
            try
            {
                // 1) 도면 초기 로드
                await ViewModel.InitializeFromRequestAsync(request);

                // 2) 추가 CLI 파일 인수 오픈
                if (cliOptions != null && cliOptions.FilePaths.Count > 1)
                {
                    // The first CLI path already went into the initial request, so only the paths
                    // after it are loaded here, one at a time in command-line order.
                    foreach (var extraFile in cliOptions.FilePaths.Skip(1))
                    {
                        await ViewModel.LoadCadFileInternalAsync(extraFile);
                    }
                }

                // 3) 레이아웃 초기화 및 전체 도면 영역 맞춤 적용
                await Dispatcher.InvokeAsync(ZoomToExtents, DispatcherPriority.Render);

                // 4) Electron 프론트엔드에 App Ready 준비 완료 이벤트 알림
                var mode = ViewModel.IsReadOnlyViewerMode ? "view" : "edit";
                // The reported paths are the full CLI list when options exist. Otherwise the
                // request's single path is used, or an empty array when that path is blank.
                var paths = (IReadOnlyList<string>?)cliOptions?.FilePaths ?? (string.IsNullOrWhiteSpace(request.TargetFilePath) ? Array.Empty<string>() : new[] { request.TargetFilePath });
                ElectronIpcNotifier.EmitAppReady(mode, paths);

                // 5) 자동 UI 검증 캡처 지원
                if (!string.IsNullOrWhiteSpace(cliOptions?.VerifyUiOutputFolder))
                {
                    // Runs before the finally block, so external open requests keep waiting until
                    // the verification run, which ends by closing the window, is done.
                    await RunAutomatedUiVerificationAsync(cliOptions!.VerifyUiOutputFolder!);
                }
            }
            finally
            {
                // TrySetResult, unlike SetResult, does not throw if the source is already
                // complete. The source was created with RunContinuationsAsynchronously, so waiting
                // callers resume later instead of inside this call.
                _initialLoadTcs.TrySetResult();
            }
        };

        // Closing the window runs Dispose, which detaches the view-model events and releases the
        // typeface.
        Closed += (_, _) => Dispose();
    }

    /// <summary>
    /// Builds the first open request from CLI options. With no path, the target and DWG path are
    /// empty and the part gets the NEW-DWG number and a placeholder name. A path ending in B12.dwg
    /// gives PartNo B12 and PartName B12.dwg.
    /// </summary>
    private static OpenDocumentRequest CreateInitialRequest(CliOptions cliOptions)
    {
        string firstFile = cliOptions.FilePaths.FirstOrDefault() ?? string.Empty;
        return new OpenDocumentRequest
        {
            TargetFilePath = firstFile,
            IsReadOnlyViewerMode = cliOptions.IsReadOnlyViewerMode,
            PartItem = new PartMasterItem
            {
                PartNo = string.IsNullOrWhiteSpace(firstFile) ? "NEW-DWG" : Path.GetFileNameWithoutExtension(firstFile),
                PartName = string.IsNullOrWhiteSpace(firstFile) ? "새 2D 제도 도면" : Path.GetFileName(firstFile),
                DwgFilePath = firstFile
            }
        };
    }

    /// <summary>
    /// IPC 스트림을 통해 기존 창 인스턴스에 파일 오픈 명령을 주입할 때 호출되는 핸들러 (초기화 레이스 컨디션 회피)
    /// </summary>
    public async Task OpenFilesFromExternalIpcAsync(IReadOnlyList<string> filePaths, bool isReadOnlyViewerMode)
    {
        // Waits until the Loaded sequence has finished, so files arriving over IPC are not loaded
        // into a view model that is still initializing.
        await _initialLoadTcs.Task;

        // The mode is set before any load, so the incoming files open in the requested mode.
        ViewModel.IsReadOnlyViewerMode = isReadOnlyViewerMode;

        foreach (var path in filePaths)
        {
            // Blank or non-existent paths are skipped without a message. The ready event below
            // still reports the full list as received.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                await ViewModel.LoadCadFileInternalAsync(path);
            }
        }

        // 창 최소화 상태 시 활성화 보장
        if (WindowState == WindowState.Minimized)
        {
            // A minimized window is restored first so that Activate can bring it to the front.
            WindowState = WindowState.Normal;
        }
        Activate();

        // Queued at Render priority so the zoom runs after the layout work caused by the loads.
        await Dispatcher.InvokeAsync(ZoomToExtents, DispatcherPriority.Render);

        // IPC 도면 로드 완료 후 즉시 IPC로 이벤트 재방출
        ElectronIpcNotifier.EmitAppReady(isReadOnlyViewerMode ? "view" : "edit", filePaths);
    }

    /// <summary>
    /// 기존 창 안에서 내부 탭으로 추가 도면 오픈 핸들링
    /// </summary>
    public async Task OpenAdditionalFileInTabAsync(OpenDocumentRequest request)
    {
        // A blank target returns at once, before even waiting for the initial load.
        if (string.IsNullOrWhiteSpace(request.TargetFilePath)) return;

        // Same wait as in OpenFilesFromExternalIpcAsync: tab loads must not start before the
        // Loaded sequence completes.
        await _initialLoadTcs.Task;

        ViewModel.IsReadOnlyViewerMode = request.IsReadOnlyViewerMode;
        // 파일 로드 인터널 호출을 통해 신규 탭 생성
        await ViewModel.LoadCadFileInternalAsync(request.TargetFilePath, request.PartItem);

        // Refits the view to whatever GetEffectiveExtents reports after the new file is loaded.
        await Dispatcher.InvokeAsync(ZoomToExtents, DispatcherPriority.Render);
    }

    /// <summary>
    /// 자동 UI 검증: WPF 창 캡처 및 결과 JSON 리포트 저장
    /// </summary>
    private async Task RunAutomatedUiVerificationAsync(string outputFolder)
    {
        // 1) 렌더링 완료 대기 (350ms)
        await Task.Delay(350);

        // 2) 비트맵 강제 갱신 후 현재 창 WPF UI 프레임 렌더 캡처
        await Dispatcher.InvokeAsync(() =>
        {
            // UpdateLayout forces measure and arrange so the canvas size is current before the
            // zoom-to-extents and the render.
            UpdateLayout();
            ZoomToExtents();
            RenderCadViewport();
        }, DispatcherPriority.ApplicationIdle);

        // Second pause so the rendered bitmap is on screen before the window is captured.
        await Task.Delay(200); // 비트맵 래스터라이징 유예

        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(outputFolder);
        // Output names come from the lowercased mode badge. Runs in different modes write separate
        // files, and a repeated run in the same mode overwrites the earlier ones.
        var screenshotName = $"window_{ViewModel.ModeBadgeText.ToLowerInvariant()}.png";
        var reportName = $"verify_{ViewModel.ModeBadgeText.ToLowerInvariant()}.json";
        var screenshotPath = System.IO.Path.Combine(outputFolder, screenshotName);
        var reportPath = System.IO.Path.Combine(outputFolder, reportName);

        // 창 화면 캡처
        if (Content is FrameworkElement rootElement && rootElement.ActualWidth > 10 && rootElement.ActualHeight > 10)
        {
            // Rounded to whole pixels with a minimum of 1. Capture is at 96 DPI, so the image size
            // equals the element's device-independent size.
            int w = Math.Max(1, (int)Math.Round(rootElement.ActualWidth));
            int h = Math.Max(1, (int)Math.Round(rootElement.ActualHeight));

            var renderBitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            renderBitmap.Render(rootElement);

            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            // FileMode.Create overwrites an existing screenshot. The using declaration closes the
            // stream when this block ends.
            using var fileStream = new FileStream(screenshotPath, FileMode.Create, FileAccess.Write, FileShare.Read);
            pngEncoder.Save(fileStream);
        }

        // 3) 로드 직후/도면 인터랙션 완료 후 앱의 상태 수치 수집
        int initialEntityCount = ViewModel.Entities.Count;
        
        // 간이 명령 디스패치 테스트 (ERASE, DIM 등)
        ViewModel.ActivateToolByName("L"); // 라인 툴 임시 활성화
        // Records, as the enum name, which tool the alias L activated.
        string liveCommand = ViewModel.ActiveTool.ToString();

        // 선택 후 삭제 시뮬레이션 (첫 번째 엔티티 선택 후 삭제)
        if (ViewModel.Entities.Count > 0)
        {
            // Selects only the first entity and sets the selected count by hand before erasing.
            // AfterErase captures the count afterward for comparison with InitialEntities.
            ViewModel.Entities[0].IsSelected = true;
            ViewModel.SelectedEntityCount = 1;
            ViewModel.EraseSelectedEntities();
        }
        int afterEraseCount = ViewModel.Entities.Count;

        // 치수 툴 활성화
        ViewModel.ActivateToolByName("DI");
        // Same check for the DI alias. The resulting tool name goes into the report as DimTool.
        string dimCommand = ViewModel.ActiveTool.ToString();

        var verifyReport = new
        {
            Mode = ViewModel.ModeBadgeText,
            IsReadOnly = ViewModel.IsReadOnlyViewerMode,
            IsEdit = ViewModel.IsEditModeEnabled,
            WindowTitle = ViewModel.WindowTitle,
            Document = ViewModel.CurrentFilePath,
            TabCount = ViewModel.BlockSheetRegions.Count,
            InitialEntities = initialEntityCount,
            ToolActivated = liveCommand,
            AfterErase = afterEraseCount,
            DimTool = dimCommand,
            Screenshot = screenshotPath
        };

        var json = System.Text.Json.JsonSerializer.Serialize(verifyReport, new System.Text.Json.JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        await System.IO.File.WriteAllTextAsync(reportPath, json, new System.Text.UTF8Encoding(false));

        // 검증 완료 후 창 닫기
        Close();
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // 월드-화면 좌표 변환 (World-to-Screen Coordinate Conversion)
    // ═══════════════════════════════════════════════════════════════════════════

    private SKPoint WorldToScreen(CadPoint2D worldPt)
    {
        // Screen Y grows downward, so world Y is subtracted. With an 800×600 canvas, center (210,
        // 148.5) and scale 2.5, world (250, 168.5) maps to X = 400 + 40×2.5 = 500 and Y = 300 −
        // 20×2.5 = 250.
        float screenX = (float)((_pixelWidth * 0.5) + ((worldPt.X - _viewCenterX) * _zoomScale));
        float screenY = (float)((_pixelHeight * 0.5) - ((worldPt.Y - _viewCenterY) * _zoomScale));
        return new SKPoint(screenX, screenY);
    }

    /// <summary>
    /// Exact inverse of WorldToScreen. With the same canvas, center and scale, screen (500, 250)
    /// returns world (250, 168.5).
    /// </summary>
    private CadPoint2D ScreenToWorld(Point screenPt)
    {
        double worldX = _viewCenterX + ((screenPt.X - (_pixelWidth * 0.5)) / _zoomScale);
        double worldY = _viewCenterY - ((screenPt.Y - (_pixelHeight * 0.5)) / _zoomScale);
        return new CadPoint2D(worldX, worldY);
    }

    /// <summary>
    /// Converts the two canvas corners to world units. Min/Max is needed because the top screen
    /// edge maps to the largest world Y. The result is used for culling, the grid and print
    /// preview.
    /// </summary>
    private CadBoundingBox2D GetCurrentViewportWorldBounds()
    {
        var p1 = ScreenToWorld(new Point(0, 0));
        var p2 = ScreenToWorld(new Point(_pixelWidth, _pixelHeight));
        return new CadBoundingBox2D(
            Math.Min(p1.X, p2.X),
            Math.Min(p1.Y, p2.Y),
            Math.Max(p1.X, p2.X),
            Math.Max(p1.Y, p2.Y));
    }

    /// <summary>
    /// When the canvas is 10 px or less in either direction, the method re-queues itself at Loaded
    /// priority and returns. Callers may therefore invoke it before sizing; it keeps deferring
    /// until SizeChanged supplies a usable size.
    /// </summary>
    private void ZoomToExtents()
    {
        if (_pixelWidth <= 10 || _pixelHeight <= 10)
        {
            _ = Dispatcher.InvokeAsync(ZoomToExtents, DispatcherPriority.Loaded);
            return;
        }

        // Invalid extents, or extents under 0.001 in both width and height, fall back to the same
        // center and scale the fields start with.
        var extents = ViewModel.GetEffectiveExtents();
        if (!extents.IsValid || (extents.Width < 0.001 && extents.Height < 0.001))
        {
            // 기본 A4 용지 사이즈에 맞춤
            _viewCenterX = 210.0;
            _viewCenterY = 148.5;
            _zoomScale = 2.5;
        }
        else
        {
            _viewCenterX = extents.Center.X;
            _viewCenterY = extents.Center.Y;

            // Fits the extents into 90% of the width and 88% of the height. For a 1000×800 canvas
            // and 400×300 extents: scaleX = 900/400 = 2.25 and scaleY = 704/300 ≈ 2.35, so the
            // smaller value, 2.25, is used.
            double contentW = _pixelWidth * 0.90;
            double contentH = _pixelHeight * 0.88;

            // A side shorter than 1 world unit is treated as 1, so a zero-width or zero-height
            // side cannot cause a division by zero.
            double scaleX = contentW / Math.Max(1.0, extents.Width);
            double scaleY = contentH / Math.Max(1.0, extents.Height);

            // The fit scale is capped at 500, while the zoom buttons and wheel allow up to 1000.
            _zoomScale = Math.Clamp(Math.Min(scaleX, scaleY), 0.01, 500.0);
        }

        // The editor is repositioned before the render so the overlay matches the new view.
        UpdateInlineTextEditorPosition();
        RenderCadViewport();
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // 버튼 이벤트 (ZoomIn, ZoomOut, ZoomExtents)
    // ═══════════════════════════════════════════════════════════════════════════
    private void ZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        // Zooms by a factor of 1.25 about the current view center, not the cursor; for example,
        // 2.5 becomes 3.125. The result is clamped to 0.01–1000.
        _zoomScale = Math.Clamp(_zoomScale * 1.25, 0.01, 1000.0);
        UpdateInlineTextEditorPosition();
        RenderCadViewport();
    }

    private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        // Inverse step of ZoomInButton_Click: 3.125 returns to 2.5. The same clamp applies.
        _zoomScale = Math.Clamp(_zoomScale / 1.25, 0.01, 1000.0);
        UpdateInlineTextEditorPosition();
        RenderCadViewport();
    }

    private void ZoomExtentsButton_Click(object sender, RoutedEventArgs e)
    {
        ZoomToExtents();
    }

    /// <summary>
    /// Acts only when the clicked element's DataContext is a tab item. Marking the event handled
    /// keeps the click from reaching parent elements.
    /// </summary>
    private void DocumentTabBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is CadOpenDocumentTabItem tabItem)
        {
            ViewModel.SelectDocumentTab(tabItem);
            e.Handled = true;
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // 도면 캔버스 내 마우스 인라인 문자 편집기 라이프사이클 제어
    // ═══════════════════════════════════════════════════════════════════════════
    private void StartInlineTextEditor(CadPoint2D worldPos, CadRenderEntity? existingTextEntity)
    {
        // In read-only mode no editor opens; only a status message is set.
        if (ViewModel.IsReadOnlyViewerMode)
        {
            ViewModel.StatusMessage = "뷰어 전용 모드에서는 문자를 입력하거나 수정할 수 없습니다.";
            return;
        }

        // Starting a new edit while one is open commits the previous text first, so it is not
        // lost.
        if (_isInlineTextEditing)
        {
            CommitInlineTextEditor();
        }

        _isInlineTextEditing = true;
        _inlineTextWorldPos = worldPos;
        _editingTextEntity = existingTextEntity;

        if (_editingTextEntity != null)
        {
            // The entity is flagged while edited, and both commit and cancel clear the flag.
            _editingTextEntity.IsInlineEditing = true;
            string rawContent = _editingTextEntity.TextValue ?? string.Empty;

            // Strips an underline wrapper from the text shown in the editor. For example, \LNote\l
            // or %%uNote%%u both become Note, and \LNote with no closing code also becomes Note.
            // Underlining is then carried by the flag instead of the codes.
            bool hasUnderlineWrap = rawContent.StartsWith("\\L", StringComparison.OrdinalIgnoreCase) ||
                                     rawContent.StartsWith("%%u", StringComparison.OrdinalIgnoreCase);

            if (hasUnderlineWrap)
            {
                // \L is two characters and %%u is three, which sets the prefix length removed. The
                // closing code is checked separately, so mixed or missing suffixes still work.
                string underlyingText = rawContent.StartsWith("\\L", StringComparison.OrdinalIgnoreCase)
                    ? rawContent.Substring(2)
                    : rawContent.Substring(3);

                rawContent = underlyingText;
                if (rawContent.EndsWith("\\l", StringComparison.OrdinalIgnoreCase))
                {
                    rawContent = rawContent.Substring(0, rawContent.Length - 2);
                }
                else if (rawContent.EndsWith("%%u", StringComparison.OrdinalIgnoreCase))
                {
                    rawContent = rawContent.Substring(0, rawContent.Length - 3);
                }
            }

            // Underline is on if either the wrapper was found or the entity's own underline flag
            // is set.
            ViewModel.InlineTextIsUnderlined = hasUnderlineWrap || _editingTextEntity.TextIsUnderlined;
            ViewModel.InlineTextIsBold = _editingTextEntity.TextIsBold;
            ViewModel.InlineTextObliqueDeg = _editingTextEntity.TextObliqueDeg;
            // Heights of 0.1 or less leave the current default untouched. Otherwise the default
            // becomes the entity height rounded to two decimals (3.456 → 3.46), which also sets
            // the editor font size in UpdateInlineTextEditorPosition.
            if (_editingTextEntity.TextHeight > 0.1)
            {
                ViewModel.DefaultTextHeightMm = Math.Round(_editingTextEntity.TextHeight, 2);
            }

            // 해당 문자 엔티티에 지정된 원본 문자 폰트 스타일 선택 복원
            if (!string.IsNullOrWhiteSpace(_editingTextEntity.TextFontFile))
            {
                // The style is matched by font file, ignoring case. With no match, the current
                // style selection is kept.
                var matchingStyle = ViewModel.TextStyles.FirstOrDefault(s =>
                    string.Equals(s.FontFile, _editingTextEntity.TextFontFile, StringComparison.OrdinalIgnoreCase));
                if (matchingStyle != null)
                {
                    ViewModel.SelectedTextStyleOption = matchingStyle;
                }
            }

            // The editor shows the unwrapped text in the entity's own color.
            InlineTextEditorBox.Text = rawContent;
            InlineTextEditorBox.Foreground = new SolidColorBrush(Color.FromRgb(_editingTextEntity.ColorR, _editingTextEntity.ColorG, _editingTextEntity.ColorB));
        }
        else
        {
            // New text starts from the pending text and the current drawing color.
            var (r, g, b) = Cad2DViewModel.ParseHexToRgb(ViewModel.SelectedDrawingColorHex);
            InlineTextEditorBox.Text = ViewModel.PendingTextContent;
            InlineTextEditorBox.Foreground = new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        // Formatting, position, visibility and redraw are applied in that order, so the box
        // appears already sized and placed and the canvas crosshair is hidden.
        ApplyInlineTextEditorLiveFormatting();
        UpdateInlineTextEditorPosition();
        InlineTextEditorBorder.Visibility = Visibility.Visible;
        RenderCadViewport();

        // Focus is queued at Input priority, after the editor has become visible. Existing text is
        // fully selected so typing replaces it; new text puts the caret at the end.
        _ = Dispatcher.InvokeAsync(() =>
        {
            InlineTextEditorBox.Focus();
            Keyboard.Focus(InlineTextEditorBox);
            if (_editingTextEntity != null)
            {
                InlineTextEditorBox.SelectAll();
            }
            else
            {
                InlineTextEditorBox.CaretIndex = InlineTextEditorBox.Text.Length;
            }
        }, DispatcherPriority.Input);
    }

    private void ApplyInlineTextEditorLiveFormatting()
    {
        if (InlineTextEditorBox == null) return;
        // Mirrors only bold and underline from the view model onto the TextBox. Oblique angle and
        // style are not shown in the editor itself.
        InlineTextEditorBox.FontWeight = ViewModel.InlineTextIsBold ? FontWeights.Bold : FontWeights.Normal;
        InlineTextEditorBox.TextDecorations = ViewModel.InlineTextIsUnderlined ? System.Windows.TextDecorations.Underline : null;
    }

    /// <summary>
    /// Ignored unless an edit is open. A style change also repositions the box because position
    /// depends on the current font size.
    /// </summary>
    private void InlineTextFormatting_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInlineTextEditing) return;
        ApplyInlineTextEditorLiveFormatting();
        UpdateInlineTextEditorPosition();
    }

    /// <summary>
    /// Refocuses the TextBox after a toolbar click, so typing continues in the editor.
    /// </summary>
    private void InlineTextFormatting_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInlineTextEditing) return;
        ApplyInlineTextEditorLiveFormatting();
        InlineTextEditorBox.Focus();
    }

    /// <summary>
    /// A height change recomputes the font size and therefore the vertical offset of the box.
    /// </summary>
    private void InlineTextHeightBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isInlineTextEditing) return;
        UpdateInlineTextEditorPosition();
    }

    private void InlineTextCommitButton_Click(object sender, RoutedEventArgs e)
    {
        CommitInlineTextEditor();
    }

    /// <summary>
    /// Font size is height × zoom, with a minimum height of 1.5, clamped to 13–72 px. Height 3.5 at
    /// zoom 2.5 gives 8.75 → 13 px; at zoom 10 it gives 35 px.
    /// </summary>
    private void UpdateInlineTextEditorPosition()
    {
        if (!_isInlineTextEditing) return;

        var screenPt = WorldToScreen(_inlineTextWorldPos);
        double fontSizePx = Math.Clamp(Math.Max(1.5, ViewModel.DefaultTextHeightMm) * _zoomScale, 13.0, 72.0);
        InlineTextEditorBox.FontSize = fontSizePx;

        // The box's left edge sits at the anchor's screen X, at least 8 px from the canvas edge.
        Canvas.SetLeft(InlineTextEditorBorder, Math.Max(8.0, screenPt.X));
        // The box sits above the anchor by 0.95 × font size plus 38 px, but never less than 8 px
        // from the top. At 35 px, the top is 71.25 px above the anchor point.
        Canvas.SetTop(InlineTextEditorBorder, Math.Max(8.0, screenPt.Y - fontSizePx * 0.95 - 38.0));
    }

    private void CommitInlineTextEditor()
    {
        // Returns if no edit is open or a commit or cancel is already running. This stops the
        // focus-loss handler from committing twice.
        if (!_isInlineTextEditing || _isClosingInlineTextEditor) return;
        _isClosingInlineTextEditor = true;

        try
        {
            // Whitespace at both ends is trimmed before the empty check and before it is passed
            // on.
            string rawContent = (InlineTextEditorBox.Text ?? string.Empty).Trim();
            // Entity and position are copied to locals because the fields are cleared before the
            // view model is called.
            var entityToModify = _editingTextEntity;
            var posToModify = _inlineTextWorldPos;

            // State is cleared and the editor collapsed before the view-model call, so any redraw
            // that call triggers already shows the canvas without the editor.
            _isInlineTextEditing = false;
            _editingTextEntity = null;
            InlineTextEditorBorder.Visibility = Visibility.Collapsed;

            if (entityToModify != null)
            {
                entityToModify.IsInlineEditing = false;
            }

            // Blank text creates or changes nothing; the canvas is only redrawn to remove the
            // editor.
            if (!string.IsNullOrWhiteSpace(rawContent))
            {
                ViewModel.CommitInlineTextEntity(posToModify, rawContent, entityToModify);
            }
            else
            {
                RenderCadViewport();
            }
        }
        finally
        {
            _isClosingInlineTextEditor = false;
        }
    }

    /// <summary>
    /// Discards the typed text. Nothing is sent to the view model, and an entity being edited is
    /// not changed here apart from clearing its editing flag.
    /// </summary>
    private void CancelInlineTextEditor()
    {
        if (!_isInlineTextEditing) return;

        // The closing flag is raised while cancelling too, so a focus loss caused by collapsing
        // the editor does not commit the text being discarded.
        _isClosingInlineTextEditor = true;
        try
        {
            if (_editingTextEntity != null)
            {
                _editingTextEntity.IsInlineEditing = false;
            }

            _isInlineTextEditing = false;
            _editingTextEntity = null;
            InlineTextEditorBorder.Visibility = Visibility.Collapsed;
            RenderCadViewport();
        }
        finally
        {
            _isClosingInlineTextEditor = false;
        }
    }

    /// <summary>
    /// Commits when focus leaves the editor. It does not commit when focus moves to a child of the
    /// editor border, while the style drop-down is open, or while the mouse is over the border.
    /// </summary>
    private void InlineTextEditorBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!_isInlineTextEditing) return;

        if (e.NewFocus is DependencyObject newFocus && IsDescendantOf(newFocus, InlineTextEditorBorder)) return;
        if (InlineTextStyleCombo.IsDropDownOpen || InlineTextEditorBorder.IsMouseOver) return;

        CommitInlineTextEditor();
    }

    /// <summary>
    /// Walks up the visual tree from child. It returns true if parent is reached and false when the
    /// root is passed or child is null.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject? child, DependencyObject parent)
    {
        var current = child;
        while (current != null)
        {
            if (ReferenceEquals(current, parent)) return true;
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    private void InlineTextEditorBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape cancels and Enter commits. Shift+Enter is not handled here and is left to the
        // TextBox.
        if (e.Key == Key.Escape)
        {
            CancelInlineTextEditor();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            CommitInlineTextEditor();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Canvas size is truncated to whole pixels with a minimum of 1. An unchanged size returns
    /// early, so no bitmap is reallocated.
    /// </summary>
    private void CanvasHostGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        int newW = Math.Max(1, (int)CanvasHostGrid.ActualWidth);
        int newH = Math.Max(1, (int)CanvasHostGrid.ActualHeight);
        if (newW == _pixelWidth && newH == _pixelHeight) return;

        bool isFirstSizing = _pixelWidth == 0;
        _pixelWidth = newW;
        _pixelHeight = newH;

        // A WriteableBitmap has a fixed size, so a new one is required. Its Bgra32 format matches
        // the Bgra8888 premultiplied surface RenderCadViewport draws into.
        _canvasBitmap = new WriteableBitmap(_pixelWidth, _pixelHeight, 96.0, 96.0, PixelFormats.Bgra32, null);
        CadViewportImage.Source = _canvasBitmap;

        // The first sizing fits the drawing to the canvas. Later resizes keep center and scale and
        // only redraw.
        if (isFirstSizing)
        {
            ZoomToExtents();
        }
        else
        {
            UpdateInlineTextEditorPosition();
            RenderCadViewport();
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // SkiaSharp → WriteableBitmap 캔버스 렌더링
    // ═══════════════════════════════════════════════════════════════════════════
    private void RenderCadViewport()
    {
        // Skipped after Dispose, before the first sizing, or when the canvas is 2 px or smaller in
        // either direction.
        if (_isDisposed || _canvasBitmap == null || _pixelWidth <= 2 || _pixelHeight <= 2) return;

        // Lock must surround every back-buffer write and the AddDirtyRect call. The finally block
        // guarantees Unlock even if drawing throws.
        _canvasBitmap.Lock();
        try
        {
            var imageInfo = new SKImageInfo(_pixelWidth, _pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
            // The Skia surface writes directly into the bitmap's back buffer, using its stride, so
            // no pixel copy is needed.
            using var surface = SKSurface.Create(imageInfo, _canvasBitmap.BackBuffer, _canvasBitmap.BackBufferStride);
            if (surface != null)
            {
                DrawCadScene(surface.Canvas);
                surface.Canvas.Flush();
            }
            // Marks the whole bitmap dirty, so WPF presents the new frame after Unlock.
            _canvasBitmap.AddDirtyRect(new Int32Rect(0, 0, _pixelWidth, _pixelHeight));
        }
        finally
        {
            _canvasBitmap.Unlock();
        }
    }

    /// <summary>
    /// Draws a full frame in fixed order: background, grid, entities, plot-window outline, polar
    /// guide, tool preview, selection box, UCS icon, osnap marker and cursor. Each later layer is
    /// painted over the earlier ones.
    /// </summary>
    private void DrawCadScene(SKCanvas canvas)
    {
        // 1) 청정 배경 색상 채우기 (어두운 고급 네이비)
        canvas.Clear(new SKColor(11, 15, 23));

        // The view bounds in world units, shared by the grid and the entity culling test.
        var viewBounds = GetCurrentViewportWorldBounds();

        // 2) 적응형 모눈종이 그리드 (Grid) 레이어
        if (ViewModel.IsGridEnabled)
        {
            DrawAdaptiveGrid(canvas, viewBounds);
        }

        // 3) 도면층 엔티티 포인터 수집
        var visibleLayers = ViewModel.GetVisibleLayerSet();

        // 렌더링 최적화를 위해 SKPaint 및 폰트 리소스 루프 밖에서 캐시 인스턴스 선언
        bool isMonochrome = ViewModel.IsMonochromePreview;
        // Each paint and the font are created once per frame and reconfigured per entity, instead
        // of being allocated inside the loop.
        bool isLineWeightDisplayEnabled = ViewModel.IsLineWeightEnabled;

        using var entityPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
        using var entityFillPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var entityFont = new SKFont(_koreanTypeface, 13f);
        using var entityTextPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };

        // Dash lengths are in screen pixels, so the line patterns look the same at every zoom
        // level.
        using var dashEffectDash = SKPathEffect.CreateDash(new float[] { 8.0f, 4.0f }, 0.0f);
        using var dashEffectCenter = SKPathEffect.CreateDash(new float[] { 14.0f, 4.0f, 3.0f, 4.0f }, 0.0f);
        using var dashEffectPhantom = SKPathEffect.CreateDash(new float[] { 16.0f, 4.0f, 3.0f, 4.0f, 3.0f, 4.0f }, 0.0f);
        using var selectEffect = SKPathEffect.CreateDash(new float[] { 5.0f, 3.0f }, 0.0f);

        // 4) 도면 엔티티 자산 렌더링 패스 (AABB 필드 컬링 지원)
        foreach (var ent in ViewModel.Entities)
        {
            // Entities on hidden layers are skipped first. Entities whose bounds, widened by 5
            // world units, miss the view are then culled.
            if (!visibleLayers.Contains(ent.LayerName)) continue;

            // 화면 클리핑(AABB culling): 채우기/치수 객체의 누락을 막기 위해 5.0mm 여유 마진 적용
            if (!ent.Bounds.Intersects(viewBounds, 5.0))
            {
                continue;
            }

            // Selection color wins over monochrome preview, which wins over the entity's own
            // color.
            SKColor strokeColor;
            if (ent.IsSelected)
            {
                strokeColor = new SKColor(56, 189, 248); // 강조 하이라이트 하늘색
            }
            else if (isMonochrome)
            {
                strokeColor = new SKColor(248, 250, 252);
            }
            else
            {
                strokeColor = new SKColor(ent.ColorR, ent.ColorG, ent.ColorB);
            }

            // 선 굵기 결정
            float strokeThick = isLineWeightDisplayEnabled
                ? Math.Clamp(ent.LineWeightMm * (float)_zoomScale, 1.0f, 6.0f)
                : 1.25f;

            // Line weight scales with zoom, clamped to 1–6 px, or is a fixed 1.25 px when weights
            // are off. Selected lines get +0.8 px with a 2.2 px minimum: 0.35 at zoom 2.5 gives
            // 0.875 → 1.0, and selected gives 1.8 → 2.2.
            if (ent.IsSelected)
            {
                strokeThick = Math.Max(strokeThick + 0.8f, 2.2f);
            }

            entityPaint.Color = strokeColor;
            entityPaint.StrokeWidth = strokeThick;
            // Dash priority is selected, then phantom, then center, then dashed, else solid. A
            // selected phantom line is therefore drawn with the selection dash.
            entityPaint.PathEffect = ent.IsSelected ? selectEffect :
                                     ent.IsPhantomLine ? dashEffectPhantom :
                                     ent.IsCenterLine ? dashEffectCenter :
                                     ent.IsDashed ? dashEffectDash : null;

            // Fill and text reuse the stroke color, so selection and monochrome apply to them too.
            entityFillPaint.Color = strokeColor;
            entityTextPaint.Color = strokeColor;

            // 엔티티 페인팅
            Cad2DEngineService.DrawSingleEntityOnSkiaCanvas(canvas, ent, _zoomScale, WorldToScreen,
                entityPaint, entityFillPaint, entityFont, entityTextPaint, false);
        }

        // 5) 인쇄 출력 사각형 윈도우(PlotWindow) 프리뷰 점선 경계 윤곽선 다이렉트 시각화
        if (ViewModel.UsePlotWindowArea)
        {
            // Drawn only when plot-window mode is on and bounds exist.
            if (ViewModel.CustomPlotWindowBounds.HasValue)
            {
                var plotWindowBounds = ViewModel.CustomPlotWindowBounds.Value;
                // (MinX, MaxY) maps to the top-left screen corner and (MaxX, MinY) to the
                // bottom-right, because screen Y is flipped.
                var p1 = WorldToScreen(new CadPoint2D(plotWindowBounds.MinX, plotWindowBounds.MaxY));
                var p2 = WorldToScreen(new CadPoint2D(plotWindowBounds.MaxX, plotWindowBounds.MinY));
                using var plotRectPaint = new SKPaint
                {
                    Color = new SKColor(249, 115, 22, 210), // 주황 인쇄창 색
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 1.5f,
                    PathEffect = dashEffectDash,
                    IsAntialias = true
                };
                canvas.DrawRect(SKRect.Create(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y), plotRectPaint);
            }
        }

        // 6) 극좌표 수직 점선 안내 시각화 궤적 렌더링
        if (_activePolarAngleDeg.HasValue)
        {
            // The guide ray starts at the first step point and runs along the snapped angle.
            if (ViewModel.StepPoint1.HasValue)
            {
                var basePt1 = WorldToScreen(ViewModel.StepPoint1.Value);
                double rad = _activePolarAngleDeg.Value * Math.PI / 180.0;
                // The ray is a fixed 2000 px long, and its Y is subtracted because the screen Y
                // axis points down.
                float ex = basePt1.X + (float)(Math.Cos(rad) * 2000.0);
                float ey = basePt1.Y - (float)(Math.Sin(rad) * 2000.0);
                using var polarGuidePaint = new SKPaint
                {
                    Color = new SKColor(74, 222, 128, 160),
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 1.0f,
                    PathEffect = dashEffectDash,
                    IsAntialias = true
                };
                canvas.DrawLine(basePt1.X, basePt1.Y, ex, ey, polarGuidePaint);
            }
        }

        // 7) 실시간 명령 툴 미리보기 궤적 그리기
        DrawInteractivePreview(canvas);

        // 8) 마우스 드래그 박스 선택 오버레이 윤곽 드로잉 (Box Selection Rubber Rect)
        if (_isBoxSelecting)
        {
            DrawSelectionBoxOverlay(canvas);
        }

        // 9) 좌하단 UCS 월드 아이콘
        DrawUcsIcon(canvas);

        // 10) 객스냅 마커 (오스냅 툴팁 및 프로브 렌더)
        if (_currentOsnapHit.HasValue)
        {
            DrawOsnapMarker(canvas, _currentOsnapHit.Value);
        }

        // 11) 전역 십자선 커서 및 마우스 픽박스 하이라이팅 (인라인 문자 편집 중에는 숨김)
        if (_isMouseInCanvas && !_isInlineTextEditing)
        {
            DrawCrosshairAndPickbox(canvas);
        }
    }

    /// <summary>
    /// Picks a grid step near 45 screen pixels from a fixed ladder. At zoom 2.5 the raw step is 18
    /// world units, giving cells of 10 with heavy lines every 50, that is, lines every 25 px.
    /// </summary>
    private void DrawAdaptiveGrid(SKCanvas canvas, CadBoundingBox2D viewBounds)
    {
        // pixel 기준 보이는 그리드 간격 역산
        double targetPixelSpacing = 45.0;
        double stepMm = targetPixelSpacing / _zoomScale;

        double cellStep = 1.0;
        // Ladder thresholds: up to 1.5 → 1, up to 7.5 → 5, up to 20 → 10, up to 75 → 50, up to 200
        // → 100, otherwise 500.
        if (stepMm <= 1.5) cellStep = 1.0;
        else if (stepMm <= 7.5) cellStep = 5.0;
        else if (stepMm <= 20.0) cellStep = 10.0;
        else if (stepMm <= 75.0) cellStep = 50.0;
        else if (stepMm <= 200.0) cellStep = 100.0;
        else cellStep = 500.0;

        // Every fifth grid line is drawn heavier.
        double heavyStep = cellStep * 5.0;

        using var normalMeshPaint = new SKPaint { Color = new SKColor(30, 41, 59, 90), StrokeWidth = 1.0f };
        using var heavyMeshPaint = new SKPaint { Color = new SKColor(51, 65, 85, 140), StrokeWidth = 1.0f };

        // 수직 그리드선
        double startX = Math.Floor(viewBounds.MinX / cellStep) * cellStep;
        // The first line is snapped down to a multiple of the cell step, so lines stay fixed to
        // world coordinates while panning.
        for (double x = startX; x <= viewBounds.MaxX; x += cellStep)
        {
            float sx = WorldToScreen(new CadPoint2D(x, 0)).X;
            // A line counts as heavy when its coordinate is a multiple of the heavy step, within
            // 0.0001 to absorb floating-point drift.
            bool isHeavy = Math.Abs(x % heavyStep) < 0.0001;
            canvas.DrawLine(sx, 0, sx, _pixelHeight, isHeavy ? heavyMeshPaint : normalMeshPaint);
        }

        // 수평 그리드선
        double startY = Math.Floor(viewBounds.MinY / cellStep) * cellStep;
        for (double y = startY; y <= viewBounds.MaxY; y += cellStep)
        {
            float sy = WorldToScreen(new CadPoint2D(0, y)).Y;
            bool isHeavy = Math.Abs(y % heavyStep) < 0.0001;
            canvas.DrawLine(0, sy, _pixelWidth, sy, isHeavy ? heavyMeshPaint : normalMeshPaint);
        }

        // 원점 X=0, Y=0 주축선 긋기
        var origin = WorldToScreen(new CadPoint2D(0, 0));
        // The world X and Y axes are drawn only when they fall inside the canvas.
        if (origin.Y >= 0 && origin.Y <= _pixelHeight)
        {
            using var axisXPaint = new SKPaint { Color = new SKColor(239, 68, 68, 130), StrokeWidth = 1.2f };
            canvas.DrawLine(0, origin.Y, _pixelWidth, origin.Y, axisXPaint);
        }
        if (origin.X >= 0 && origin.X <= _pixelWidth)
        {
            using var axisYPaint = new SKPaint { Color = new SKColor(34, 197, 94, 130), StrokeWidth = 1.2f };
            canvas.DrawLine(origin.X, 0, origin.X, _pixelHeight, axisYPaint);
        }
    }

    /// <summary>
    /// Draws the rubber-band preview for the active tool. Nothing is drawn with no tool or while
    /// objects are being selected for a modify command.
    /// </summary>
    private void DrawInteractivePreview(SKCanvas canvas)
    {
        if (ViewModel.ActiveTool == CadActiveTool.None || ViewModel.IsSelectingObjectsForModify) return;

        using var previewLinePaint = new SKPaint
        {
            Color = new SKColor(250, 204, 21, 230),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.6f,
            PathEffect = SKPathEffect.CreateDash(new float[] { 6.0f, 4.0f }, 0.0f),
            IsAntialias = true
        };

        // Previews use the snapped cursor, so they end exactly where a click would land.
        var cur = _effectiveCursorWorld;

        switch (ViewModel.ActiveTool)
        {
            case CadActiveTool.Line:
                if (ViewModel.StepPoint1.HasValue)
                {
                    // The layer has a patterned line type unless its name is blank or Continuous.
                    var layerInfo = ViewModel.ActiveLayer;
                    bool layerHasPatternLineType = layerInfo != null && !string.IsNullOrWhiteSpace(layerInfo.LineTypeName) && !string.Equals(layerInfo.LineTypeName.Trim(), "Continuous", StringComparison.OrdinalIgnoreCase);
                    // With ByLayer line types, a layer dash flag counts only if the layer has a
                    // patterned line type. Otherwise the explicitly selected dash flags are used.
                    // Phantom takes priority over center, which takes priority over dashed.
                    bool hasDashed = ViewModel.UseByLayerLineType ? (layerHasPatternLineType && layerInfo!.IsDashed) : ViewModel.SelectedIsDashed;
                    bool hasCenter = ViewModel.UseByLayerLineType ? (layerHasPatternLineType && layerInfo!.IsCenterLine) : ViewModel.SelectedIsCenterLine;
                    bool hasPhantom = ViewModel.UseByLayerLineType ? (layerHasPatternLineType && layerInfo!.IsPhantomLine) : ViewModel.SelectedIsPhantomLine;

                    using var linePathEffectPaint = new SKPaint
                    {
                        Color = new SKColor(250, 204, 21, 235),
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = 1.6f,
                        PathEffect = hasPhantom ? SKPathEffect.CreateDash(new float[] { 16.0f, 4.0f, 3.0f, 4.0f, 3.0f, 4.0f }, 0.0f) :
                                     hasCenter  ? SKPathEffect.CreateDash(new float[] { 14.0f, 4.0f, 3.0f, 4.0f }, 0.0f) :
                                     hasDashed  ? SKPathEffect.CreateDash(new float[] { 8.0f, 4.0f }, 0.0f) : null,
                        IsAntialias = true
                    };
                    canvas.DrawLine(WorldToScreen(ViewModel.StepPoint1.Value), WorldToScreen(cur), linePathEffectPaint);
                }
                break;

            case CadActiveTool.Move:
            case CadActiveTool.Copy:
                if (ViewModel.StepPoint1.HasValue)
                {
                    // The ghost copy is offset by the cursor's distance from the base point.
                    var basePt = ViewModel.StepPoint1.Value;
                    canvas.DrawLine(WorldToScreen(basePt), WorldToScreen(cur), previewLinePaint);
                    double dx = cur.X - basePt.X, dy = cur.Y - basePt.Y;
                    DrawModifyGhostPreview(canvas, p => p.Offset(dx, dy));
                }
                break;

            case CadActiveTool.Stretch:
                if (ViewModel.StepPoint1.HasValue)
                {
                    var basePt = ViewModel.StepPoint1.Value;
                    canvas.DrawLine(WorldToScreen(basePt), WorldToScreen(cur), previewLinePaint);
                    double dx = cur.X - basePt.X, dy = cur.Y - basePt.Y;
                    DrawStretchGhostPreview(canvas, dx, dy);
                }
                break;

            case CadActiveTool.Rotate:
                if (ViewModel.StepPoint1.HasValue)
                {
                    var pivot = ViewModel.StepPoint1.Value;
                    canvas.DrawLine(WorldToScreen(pivot), WorldToScreen(cur), previewLinePaint);
                    // The rotation angle is the direction from the pivot to the cursor. A cursor
                    // straight above the pivot gives 90°.
                    double rad = Math.Atan2(cur.Y - pivot.Y, cur.X - pivot.X);
                    double deg = rad * 180.0 / Math.PI;
                    DrawModifyGhostPreview(canvas, p => p.RotateAround(pivot, rad), angleDeltaDeg: deg);
                }
                break;

            case CadActiveTool.Scale:
                if (ViewModel.StepPoint1.HasValue)
                {
                    var pivot = ViewModel.StepPoint1.Value;
                    canvas.DrawLine(WorldToScreen(pivot), WorldToScreen(cur), previewLinePaint);
                    // Preview scale is the pivot-to-cursor distance divided by 20, with a minimum
                    // of 0.05. A distance of 40 gives 2.0, and 0.5 gives 0.025 → 0.05.
                    double scale = Math.Max(0.05, pivot.DistanceTo(cur) / 20.0);
                    DrawModifyGhostPreview(canvas, p => p.ScaleAround(pivot, scale), scaleFactor: scale);
                }
                break;

            case CadActiveTool.Mirror:
                if (ViewModel.StepPoint1.HasValue)
                {
                    var lineA = ViewModel.StepPoint1.Value;
                    canvas.DrawLine(WorldToScreen(lineA), WorldToScreen(cur), previewLinePaint);
                    // The mirror ghost is skipped while the mirror line is shorter than 0.001,
                    // because such a line defines no direction.
                    if (lineA.DistanceTo(cur) > 0.001)
                    {
                        DrawModifyGhostPreview(canvas, p => p.MirrorAcross(lineA, cur));
                    }
                }
                break;

            case CadActiveTool.Polyline:
                // The committed vertices are drawn solid in the ByLayer or selected color. The
                // dashed segment then runs from the last vertex to the cursor, so even a single
                // vertex shows a rubber band.
                var plPoints = ViewModel.ActivePolylinePoints;
                if (plPoints.Count > 0)
                {
                    if (plPoints.Count >= 2)
                    {
                        var layerInfo = ViewModel.ActiveLayer;
                        byte cr, cg, cb;
                        // Uses the selected color unless ByLayer color is on and a layer is
                        // active.
                        if (!ViewModel.UseByLayerColor || layerInfo == null)
                        {
                            (cr, cg, cb) = Cad2DViewModel.ParseHexToRgb(ViewModel.SelectedDrawingColorHex);
                        }
                        else
                        {
                            cr = layerInfo.ColorR; cg = layerInfo.ColorG; cb = layerInfo.ColorB;
                        }

                        using var plPaint = new SKPaint
                        {
                            Color = new SKColor(cr, cg, cb, 245),
                            Style = SKPaintStyle.Stroke,
                            StrokeWidth = 1.8f,
                            IsAntialias = true
                        };
                        using var plPath = new SKPath();
                        plPath.MoveTo(WorldToScreen(plPoints[0]));
                        for (int i = 1; i < plPoints.Count; i++)
                        {
                            plPath.LineTo(WorldToScreen(plPoints[i]));
                        }
                        canvas.DrawPath(plPath, plPaint);
                    }
                    canvas.DrawLine(WorldToScreen(plPoints[^1]), WorldToScreen(cur), previewLinePaint);
                }
                break;

            case CadActiveTool.ArrayPolar:
                // At step 1, a target marker is drawn at the cursor, which acts as the array
                // center.
                if (ViewModel.ToolStep == 1)
                {
                    var scrPt = WorldToScreen(cur);
                    using var arrPaint = new SKPaint { Color = new SKColor(56, 189, 248, 230), Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f, IsAntialias = true };
                    canvas.DrawCircle(scrPt.X, scrPt.Y, 9.0f, arrPaint);
                    canvas.DrawLine(scrPt.X - 14, scrPt.Y, scrPt.X + 14, scrPt.Y, arrPaint);
                    canvas.DrawLine(scrPt.X, scrPt.Y - 14, scrPt.X, scrPt.Y + 14, arrPaint);

                    // 선택된 객체의 극좌표 방사형 프리뷰 궤적 렌더
                    var arrayParams = ViewModel.CurrentArrayParameters;
                    // Preview copies are clamped to 2–36, so a count of 1 still previews one copy.
                    int previewCount = Math.Clamp(arrayParams.PolarCount, 2, 36);
                    double fill = arrayParams.FillAngleDeg;
                    if (Math.Abs(fill) < 1e-4) fill = 360.0;
                    // A full 360° circle spreads the copies over count gaps, while a partial fill
                    // uses count − 1. For example, 6 items over 360° gives 60°, and 4 items over
                    // 180° also gives 60°. A fill of 0 is treated as 360.
                    double angleStep = Math.Abs(Math.Abs(fill) - 360.0) < 0.001 ? (fill / previewCount) : (fill / (previewCount - 1));

                    // j starts at 1 because the original objects occupy angle 0. Items are rotated
                    // with their copies only when RotateItems is on.
                    for (int j = 1; j < previewCount; j++)
                    {
                        double deg = angleStep * j;
                        double rad = deg * Math.PI / 180.0;
                        DrawModifyGhostPreview(canvas, p => p.RotateAround(cur, rad), angleDeltaDeg: arrayParams.RotateItems ? deg : 0);
                    }
                }
                break;

            case CadActiveTool.Circle:
                if (ViewModel.StepPoint1.HasValue)
                {
                    var center = WorldToScreen(ViewModel.StepPoint1.Value);
                    // The radius is the world distance from the center to the cursor, converted to
                    // pixels with the zoom scale.
                    float radPx = (float)(ViewModel.StepPoint1.Value.DistanceTo(cur) * _zoomScale);
                    canvas.DrawCircle(center.X, center.Y, radPx, previewLinePaint);
                    canvas.DrawLine(center, WorldToScreen(cur), previewLinePaint);
                }
                break;

            case CadActiveTool.Arc:
                // Step 1 shows the radius line. Step 2 shows the arc from the second point's angle
                // to the cursor's angle.
                if (ViewModel.StepPoint1.HasValue && ViewModel.ToolStep == 1)
                {
                    canvas.DrawLine(WorldToScreen(ViewModel.StepPoint1.Value), WorldToScreen(cur), previewLinePaint);
                }
                else if (ViewModel.StepPoint1.HasValue && ViewModel.StepPoint2.HasValue && ViewModel.ToolStep == 2)
                {
                    var center = ViewModel.StepPoint1.Value;
                    double radWorld = center.DistanceTo(ViewModel.StepPoint2.Value);
                    var scrCenter = WorldToScreen(center);
                    float radPx = (float)(radWorld * _zoomScale);
                    double startAng = Math.Atan2(ViewModel.StepPoint2.Value.Y - center.Y, ViewModel.StepPoint2.Value.X - center.X) * 180.0 / Math.PI;
                    // The sweep is the cursor angle minus the start angle, passed through
                    // NormalizeDeg.
                    double sweepAng = CadRenderEntity.NormalizeDeg(Math.Atan2(cur.Y - center.Y, cur.X - center.X) * 180.0 / Math.PI - startAng);
                    var rect = new SKRect(scrCenter.X - radPx, scrCenter.Y - radPx, scrCenter.X + radPx, scrCenter.Y + radPx);
                    using var arcPath = new SKPath();
                    // Both angles are negated because Skia measures arcs clockwise on a Y-down
                    // screen, while world angles run counterclockwise.
                    arcPath.AddArc(rect, (float)(-startAng), (float)(-sweepAng));
                    canvas.DrawPath(arcPath, previewLinePaint);
                }
                break;

            case CadActiveTool.Rectangle:
            case CadActiveTool.Box:
            case CadActiveTool.CloudBox:
            case CadActiveTool.PlotWindow:
                if (ViewModel.StepPoint1.HasValue)
                {
                    var p1 = WorldToScreen(ViewModel.StepPoint1.Value);
                    var p2 = WorldToScreen(cur);
                    // The rectangle is normalized from the two corners, so dragging in any
                    // direction gives a positive width and height.
                    float rx = Math.Min(p1.X, p2.X), ry = Math.Min(p1.Y, p2.Y), rw = Math.Max(p1.X, p2.X) - rx, rh = Math.Max(p1.Y, p2.Y) - ry;
                    canvas.DrawRect(rx, ry, rw, rh, previewLinePaint);
                }
                break;

            case CadActiveTool.Revcloud:
                if (ViewModel.StepPoint1.HasValue)
                {
                    // The cloud outline is drawn only if the engine returns at least 3 vertices.
                    var pts = Cad2DEngineService.CreateRevisionCloudVertices(ViewModel.StepPoint1.Value, cur);
                    if (pts.Count >= 3)
                    {
                        using var cloudPaint = new SKPaint { Color = new SKColor(248, 113, 113, 235), Style = SKPaintStyle.Stroke, StrokeWidth = 2.0f, IsAntialias = true };
                        using var cloudPath = new SKPath();
                        cloudPath.MoveTo(WorldToScreen(pts[0]));
                        for (int i = 1; i < pts.Count; i++) cloudPath.LineTo(WorldToScreen(pts[i]));
                        cloudPath.Close();
                        canvas.DrawPath(cloudPath, cloudPaint);
                    }
                }
                break;

            case CadActiveTool.Distance:
                if (ViewModel.StepPoint1.HasValue)
                {
                    var startPt = ViewModel.StepPoint1.Value;
                    var scrA = WorldToScreen(startPt);
                    var scrCur = WorldToScreen(cur);
                    canvas.DrawLine(scrA, scrCur, previewLinePaint);

                    // Shows length, ΔX, ΔY and angle live. A cursor 30 right and 40 up of the
                    // start shows L = 50.00, ΔX=30.00, ΔY=40.00 and ∠53.1°.
                    double dist = startPt.DistanceTo(cur);
                    double dx = cur.X - startPt.X;
                    double dy = cur.Y - startPt.Y;
                    double angle = CadRenderEntity.NormalizeDeg(Math.Atan2(dy, dx) * 180.0 / Math.PI);
                    string distStr = $"L = {dist:0.00} mm (ΔX={dx:0.00}, ΔY={dy:0.00}, ∠{angle:0.0}°)";

                    using var distanceFont = new SKFont(_koreanTypeface, 12f);
                    using var bgPaint = new SKPaint { Color = new SKColor(15, 23, 42, 235), Style = SKPaintStyle.Fill };
                    using var borderPaint = new SKPaint { Color = new SKColor(56, 189, 248, 220), Style = SKPaintStyle.Stroke, StrokeWidth = 1.0f };
                    using var textPaint = new SKPaint { Color = new SKColor(250, 204, 21), IsAntialias = true };

                    float twidth = distanceFont.MeasureText(distStr);
                    // The label box sits 14 px right and 42 px below the cursor and is 16 px wider
                    // than the text.
                    var textRect = SKRect.Create(scrCur.X + 14, scrCur.Y + 42, twidth + 16, 24);
                    canvas.DrawRoundRect(textRect, 4.0f, 4.0f, bgPaint);
                    canvas.DrawRoundRect(textRect, 4.0f, 4.0f, borderPaint);
                    canvas.DrawText(distStr, textRect.Left + 8, textRect.Top + 16, SKTextAlign.Left, distanceFont, textPaint);
                }
                break;

            case CadActiveTool.LinearDimension:
            case CadActiveTool.AlignedDimension:
                // Step 1 shows a line between the picked points. Step 2 builds a throwaway
                // dimension placed at the cursor and draws it in yellow, without adding it to the
                // drawing.
                if (ViewModel.StepPoint1.HasValue && ViewModel.ToolStep == 1)
                {
                    canvas.DrawLine(WorldToScreen(ViewModel.StepPoint1.Value), WorldToScreen(cur), previewLinePaint);
                }
                else if (ViewModel.StepPoint1.HasValue && ViewModel.StepPoint2.HasValue && ViewModel.ToolStep == 2)
                {
                    var dimPt1 = ViewModel.StepPoint1.Value;
                    var dimPt2 = ViewModel.StepPoint2.Value;
                    var previewDim = new CadRenderEntity { Kind = CadEntityKind.Dimension, TextHeight = ViewModel.DefaultTextHeightMm, ColorR = 250, ColorG = 204, ColorB = 21 };
                    if (ViewModel.ActiveTool == CadActiveTool.LinearDimension)
                    {
                        Cad2DEngineService.ConfigureLinearDimension(previewDim, dimPt1, dimPt2, cur, false);
                    }
                    else
                    {
                        Cad2DEngineService.ConfigureAlignedDimension(previewDim, dimPt1, dimPt2, cur);
                    }
                    DrawDimensionPreviewEntity(canvas, previewDim);
                }
                break;

            case CadActiveTool.AngularDimension:
                // A preview appears only after both lines are picked, and only when the engine's
                // configure call succeeds.
                if (ViewModel.ToolStep == 2 && ViewModel.AngularFirstLineEntity != null && ViewModel.PendingTargetEntity != null)
                {
                    var previewAngDim = new CadRenderEntity { Kind = CadEntityKind.Dimension, TextHeight = ViewModel.DefaultTextHeightMm, ColorR = 250, ColorG = 204, ColorB = 21 };
                    if (Cad2DEngineService.ConfigureAngularDimension(previewAngDim, ViewModel.AngularFirstLineEntity, ViewModel.PendingTargetEntity, cur))
                    {
                        DrawDimensionPreviewEntity(canvas, previewAngDim);
                    }
                }
                break;

            case CadActiveTool.RadialDimension:
            case CadActiveTool.DiameterDimension:
                // The pending circle or arc is dimensioned toward the cursor. The last argument
                // selects diameter instead of radius.
                if (ViewModel.ToolStep == 1 && ViewModel.PendingTargetEntity != null)
                {
                    var previewRadDim = new CadRenderEntity { Kind = CadEntityKind.Dimension, TextHeight = ViewModel.DefaultTextHeightMm, ColorR = 250, ColorG = 204, ColorB = 21 };
                    Cad2DEngineService.ConfigureRadialDimension(previewRadDim, ViewModel.PendingTargetEntity, cur, ViewModel.ActiveTool == CadActiveTool.DiameterDimension);
                    DrawDimensionPreviewEntity(canvas, previewRadDim);
                }
                break;

            case CadActiveTool.FilletLine:
            case CadActiveTool.ChamferLine:
                if (ViewModel.ToolStep == 1 && ViewModel.PendingTargetEntity != null)
                {
                    // After the first line is picked, that line is redrawn as a dashed highlight.
                    if (ViewModel.StepPoint1.HasValue)
                    {
                        var firstLineStartScr = WorldToScreen(ViewModel.PendingTargetEntity.StartPoint);
                        var firstLineEndScr = WorldToScreen(ViewModel.PendingTargetEntity.EndPoint);
                        canvas.DrawLine(firstLineStartScr, firstLineEndScr, previewLinePaint); // 첫 객체 후보 강조

                        // 커서가 가리키는 두 번째 후보 선으로 결과 미리보기
                        double pickRad = 10.0 / _zoomScale;
                        // The second candidate is hit-tested at the raw cursor within 10 px, and
                        // it must be a different Line entity.
                        var cursorEnt = Cad2DEngineService.HitTestEntity(ViewModel.Entities, ViewModel.GetVisibleLayerSet(), ViewModel.GetLockedLayerSet(), _rawCursorWorld, pickRad);
                        if (cursorEnt != null && cursorEnt != ViewModel.PendingTargetEntity && cursorEnt.Kind == CadEntityKind.Line)
                        {
                            // Clones are trimmed or filleted, so the real entities stay unchanged
                            // until the click.
                            var e1 = ViewModel.PendingTargetEntity.Clone();
                            var e2 = cursorEnt.Clone();
                            if (ViewModel.ActiveTool == CadActiveTool.FilletLine)
                            {
                                // The resulting arc or chamfer segment, if any, is drawn through
                                // the dimension-preview painter.
                                if (Cad2DEngineService.TryFilletLines(e1, ViewModel.StepPoint1.Value, e2, _rawCursorWorld, ViewModel.FilletRadiusMm, true, out var filletOut, out _, out _, out _, out _) && filletOut != null)
                                {
                                    DrawDimensionPreviewEntity(canvas, filletOut);
                                }
                            }
                            else
                            {
                                if (Cad2DEngineService.TryChamferLines(e1, ViewModel.StepPoint1.Value, e2, _rawCursorWorld, ViewModel.ChamferDistanceMm, ViewModel.ChamferDistanceMm, true, out var chamOut, out _, out _, out _, out _) && chamOut != null)
                                {
                                    DrawDimensionPreviewEntity(canvas, chamOut);
                                }
                            }
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Paints a temporary entity in translucent yellow with the shared engine drawing routine.
    /// Dimension, fillet and chamfer previews all use it.
    /// </summary>
    private void DrawDimensionPreviewEntity(SKCanvas canvas, CadRenderEntity previewDim)
    {
        using var previewLinePaint = new SKPaint { Color = new SKColor(250, 204, 21, 225), Style = SKPaintStyle.Stroke, StrokeWidth = 1.3f, IsAntialias = true };
        using var dimTextFillPaint = new SKPaint { Color = new SKColor(250, 204, 21, 225), Style = SKPaintStyle.Fill, IsAntialias = true };
        using var dimFont = new SKFont(_koreanTypeface, 13f);
        using var dimTextPaint = new SKPaint { Color = new SKColor(250, 204, 21, 235), Style = SKPaintStyle.Fill, IsAntialias = true };
        Cad2DEngineService.DrawSingleEntityOnSkiaCanvas(canvas, previewDim, _zoomScale, WorldToScreen, previewLinePaint, dimTextFillPaint, dimFont, dimTextPaint, false);
    }

    /// <summary>
    /// Draws stretched clones of the selected entities using the crossing boxes collected during
    /// selection.
    /// </summary>
    private void DrawStretchGhostPreview(SKCanvas canvas, double dx, double dy)
    {
        using var ghostPaint = new SKPaint
        {
            Color = new SKColor(250, 204, 21, 190),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.4f,
            PathEffect = SKPathEffect.CreateDash(new float[] { 5.0f, 3.0f }, 0.0f),
            IsAntialias = true
        };
        using var ghostFillPaint = new SKPaint { Color = new SKColor(250, 204, 21, 120), Style = SKPaintStyle.Fill, IsAntialias = true };
        using var ghostFont = new SKFont(_koreanTypeface, 13f);
        using var ghostTextPaint = new SKPaint { Color = new SKColor(250, 204, 21, 190), Style = SKPaintStyle.Fill, IsAntialias = true };

        // 스트레치 프리뷰 엔티티 수 제한 (300개)
        int renderedCount = 0;
        foreach (var ent in ViewModel.Entities)
        {
            if (ent.IsSelected)
            {
                // The counter rises before the check, so the loop stops when the 301st selected
                // entity is reached. At most 300 ghosts are drawn per frame.
                renderedCount++;
                if (renderedCount > 300) break;

                var ghostEnt = ent.Clone();
                Cad2DEngineService.StretchEntityInPlace(ghostEnt, ViewModel.StretchCrossingBoxes, dx, dy);
                Cad2DEngineService.DrawSingleEntityOnSkiaCanvas(canvas, ghostEnt, _zoomScale, WorldToScreen, ghostPaint, ghostFillPaint, ghostFont, ghostTextPaint, false);
            }
        }
    }

    /// <summary>
    /// Applies a point transform to clones of up to 300 selected entities. angleDeltaDeg and
    /// scaleFactor are passed to the engine alongside the transform, and the originals are never
    /// touched.
    /// </summary>
    private void DrawModifyGhostPreview(SKCanvas canvas, Func<CadPoint2D, CadPoint2D> transform, double angleDeltaDeg = 0, double scaleFactor = 1.0)
    {
        using var ghostPaint = new SKPaint
        {
            Color = new SKColor(250, 204, 21, 190),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.4f,
            PathEffect = SKPathEffect.CreateDash(new float[] { 5.0f, 3.0f }, 0.0f),
            IsAntialias = true
        };
        using var ghostFillPaint = new SKPaint { Color = new SKColor(250, 204, 21, 120), Style = SKPaintStyle.Fill, IsAntialias = true };
        using var ghostFont = new SKFont(_koreanTypeface, 13f);
        using var ghostTextPaint = new SKPaint { Color = new SKColor(250, 204, 21, 190), Style = SKPaintStyle.Fill, IsAntialias = true };

        // 변환 프리뷰 (최대 300 엔티티)
        int renderedCount = 0;
        foreach (var ent in ViewModel.Entities)
        {
            if (ent.IsSelected)
            {
                renderedCount++;
                if (renderedCount > 300) break;

                // The ghost is drawn with dashed yellow paints, so it reads as a preview rather
                // than geometry.
                var ghostEnt = ent.Clone();
                Cad2DEngineService.TransformEntityInPlace(ghostEnt, transform, angleDeltaDeg, scaleFactor);
                Cad2DEngineService.DrawSingleEntityOnSkiaCanvas(canvas, ghostEnt, _zoomScale, WorldToScreen, ghostPaint, ghostFillPaint, ghostFont, ghostTextPaint, false);
            }
        }
    }

    private void DrawSelectionBoxOverlay(SKCanvas canvas)
    {
        // The start is converted from world units while the current corner comes straight from the
        // mouse pixels.
        var startScreenPt = WorldToScreen(_boxSelectStartWorld);
        var cursorScreenPt = new SKPoint((float)_mouseScreenPos.X, (float)_mouseScreenPos.Y);
        // Trim and Extend always show crossing style. Otherwise, dragging to the left of the start
        // means crossing: green and dashed. Dragging right means window: blue and solid.
        bool isCrossing = (ViewModel.ActiveTool == CadActiveTool.Trim ||
                           ViewModel.ActiveTool == CadActiveTool.Extend) ||
                          (cursorScreenPt.X < startScreenPt.X);

        float x = Math.Min(startScreenPt.X, cursorScreenPt.X);
        float y = Math.Min(startScreenPt.Y, cursorScreenPt.Y);
        float w = Math.Abs(cursorScreenPt.X - startScreenPt.X);
        float h = Math.Abs(cursorScreenPt.Y - startScreenPt.Y);

        var rect = SKRect.Create(x, y, w, h);
        using var fillPaint = new SKPaint { Color = isCrossing ? new SKColor(34, 197, 94, 48) : new SKColor(59, 130, 246, 48), Style = SKPaintStyle.Fill };
        using var strokePaint = new SKPaint { Color = isCrossing ? new SKColor(74, 222, 128, 240) : new SKColor(96, 165, 250, 240), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, PathEffect = isCrossing ? SKPathEffect.CreateDash(new float[] { 6.0f, 4.0f }, 0.0f) : null, IsAntialias = true };

        canvas.DrawRect(rect, fillPaint);
        canvas.DrawRect(rect, strokePaint);
    }

    private void DrawUcsIcon(SKCanvas canvas)
    {
        // The icon sits at a fixed 36 px from the bottom-left corner and does not follow the world
        // origin.
        float ox = 36.0f;
        float oy = _pixelHeight - 36.0f;
        float axisLen = 46.0f;

        using var ucsLinePaint = new SKPaint { Color = new SKColor(148, 163, 184, 220), StrokeWidth = 2.0f, Style = SKPaintStyle.Stroke, IsAntialias = true };
        using var ucsTextPaint = new SKPaint { Color = new SKColor(226, 232, 240), IsAntialias = true };
        using var ucsFont = new SKFont(_koreanTypeface, 11f);

        // 원점 사각형
        canvas.DrawRect(ox - 4, oy - 4, 8, 8, ucsLinePaint);

        // X축 화살표
        canvas.DrawLine(ox, oy, ox + axisLen, oy, ucsLinePaint);
        canvas.DrawLine(ox + axisLen, oy, ox + axisLen - 7, oy - 4, ucsLinePaint);
        canvas.DrawLine(ox + axisLen, oy, ox + axisLen - 7, oy + 4, ucsLinePaint);
        canvas.DrawText("X", ox + axisLen + 6, oy + 4, SKTextAlign.Left, ucsFont, ucsTextPaint);

        // Y축 화살표
        canvas.DrawLine(ox, oy, ox, oy - axisLen, ucsLinePaint);
        canvas.DrawLine(ox, oy - axisLen, ox - 4, oy - axisLen + 7, ucsLinePaint);
        canvas.DrawLine(ox, oy - axisLen, ox + 4, oy - axisLen + 7, ucsLinePaint);
        canvas.DrawText("Y", ox - 4, oy - axisLen - 6, SKTextAlign.Left, ucsFont, ucsTextPaint);
    }

    /// <summary>
    /// Draws a mode-specific symbol at the snap point, with the point's Korean name in a dark
    /// label. Endpoint is a square, midpoint a triangle, center a circle, quadrant a diamond, and
    /// intersection an X; unlisted modes get a circle with a cross.
    /// </summary>
    private void DrawOsnapMarker(SKCanvas canvas, CadOsnapHit hit)
    {
        var pt = WorldToScreen(hit.Point);
        float markerHalfSize = 6.5f;
        using var markerPaint = new SKPaint { Color = new SKColor(74, 222, 128), Style = SKPaintStyle.Stroke, StrokeWidth = 2.0f, IsAntialias = true };

        switch (hit.Mode)
        {
            case CadOsnapMode.Endpoint:
                canvas.DrawRect(pt.X - markerHalfSize, pt.Y - markerHalfSize, markerHalfSize * 2, markerHalfSize * 2, markerPaint);
                break;
            case CadOsnapMode.Midpoint:
                using (var tri = new SKPath())
                {
                    tri.MoveTo(pt.X, pt.Y - markerHalfSize * 1.15f);
                    tri.LineTo(pt.X - markerHalfSize * 1.1f, pt.Y + markerHalfSize * 0.9f);
                    tri.LineTo(pt.X + markerHalfSize * 1.1f, pt.Y + markerHalfSize * 0.9f);
                    tri.Close();
                    canvas.DrawPath(tri, markerPaint);
                }
                break;
            case CadOsnapMode.Center:
                canvas.DrawCircle(pt.X, pt.Y, markerHalfSize, markerPaint);
                break;
            case CadOsnapMode.Quadrant:
                using (var dia = new SKPath())
                {
                    dia.MoveTo(pt.X, pt.Y - markerHalfSize * 1.2f);
                    dia.LineTo(pt.X + markerHalfSize * 1.2f, pt.Y);
                    dia.LineTo(pt.X, pt.Y + markerHalfSize * 1.2f);
                    dia.LineTo(pt.X - markerHalfSize * 1.2f, pt.Y);
                    dia.Close();
                    canvas.DrawPath(dia, markerPaint);
                }
                break;
            case CadOsnapMode.Intersection:
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y - markerHalfSize, pt.X + markerHalfSize, pt.Y + markerHalfSize, markerPaint);
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y + markerHalfSize, pt.X + markerHalfSize, pt.Y - markerHalfSize, markerPaint);
                break;
            case CadOsnapMode.Perpendicular:
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y + markerHalfSize, pt.X - markerHalfSize, pt.Y - markerHalfSize, markerPaint);
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y + markerHalfSize, pt.X + markerHalfSize, pt.Y + markerHalfSize, markerPaint);
                canvas.DrawRect(pt.X - markerHalfSize, pt.Y, markerHalfSize, markerHalfSize, markerPaint);
                break;
            case CadOsnapMode.Tangent:
                canvas.DrawCircle(pt.X, pt.Y, markerHalfSize * 0.85f, markerPaint);
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y - markerHalfSize, pt.X + markerHalfSize, pt.Y - markerHalfSize, markerPaint);
                break;
            case CadOsnapMode.GeometricCenter:
                canvas.DrawCircle(pt.X, pt.Y, markerHalfSize * 0.9f, markerPaint);
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y, pt.X + markerHalfSize, pt.Y, markerPaint);
                canvas.DrawLine(pt.X, pt.Y - markerHalfSize, pt.X, pt.Y + markerHalfSize, markerPaint);
                canvas.DrawLine(pt.X - markerHalfSize * 0.7f, pt.Y - markerHalfSize * 0.7f, pt.X + markerHalfSize * 0.7f, pt.Y + markerHalfSize * 0.7f, markerPaint);
                canvas.DrawLine(pt.X - markerHalfSize * 0.7f, pt.Y + markerHalfSize * 0.7f, pt.X + markerHalfSize * 0.7f, pt.Y - markerHalfSize * 0.7f, markerPaint);
                break;
            case CadOsnapMode.Nearest:
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y - markerHalfSize, pt.X + markerHalfSize, pt.Y - markerHalfSize, markerPaint);
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y + markerHalfSize, pt.X + markerHalfSize, pt.Y + markerHalfSize, markerPaint);
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y - markerHalfSize, pt.X + markerHalfSize, pt.Y + markerHalfSize, markerPaint);
                canvas.DrawLine(pt.X + markerHalfSize, pt.Y - markerHalfSize, pt.X - markerHalfSize, pt.Y + markerHalfSize, markerPaint);
                break;
            default:
                canvas.DrawCircle(pt.X, pt.Y, markerHalfSize * 0.8f, markerPaint);
                canvas.DrawLine(pt.X - markerHalfSize, pt.Y, pt.X + markerHalfSize, pt.Y, markerPaint);
                canvas.DrawLine(pt.X, pt.Y - markerHalfSize, pt.X, pt.Y + markerHalfSize, markerPaint);
                break;
        }

        using var labelFont = new SKFont(_koreanTypeface, 11f);
        using var labelBgPaint = new SKPaint { Color = new SKColor(15, 23, 42, 220), Style = SKPaintStyle.Fill };
        using var labelTextPaint = new SKPaint { Color = new SKColor(74, 222, 128), IsAntialias = true };

        // The label background is 10 px wider than the text and sits up and to the right of the
        // marker.
        float labelW = labelFont.MeasureText(hit.KorName);
        var lblRect = SKRect.Create(pt.X + 10f, pt.Y - 22f, labelW + 10f, 18f);
        canvas.DrawRoundRect(lblRect, 3.0f, 3.0f, labelBgPaint);
        canvas.DrawText(hit.KorName, pt.X + 15f, pt.Y - 9f, SKTextAlign.Left, labelFont, labelTextPaint);
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // 캔버스 커서 및 마우스 픽박스 드로잉
    // ═══════════════════════════════════════════════════════════════════════════
    private void DrawCrosshairAndPickbox(SKCanvas canvas)
    {
        float cx = (float)_mouseScreenPos.X;
        float cy = (float)_mouseScreenPos.Y;

        using var crosshairPaint = new SKPaint { Color = new SKColor(226, 232, 240, 185), StrokeWidth = 1.0f, Style = SKPaintStyle.Stroke };

        // Matches the selection-state list in CanvasHostGrid_MouseMove, except for no tool and
        // active box selection. With no tool, the crosshair is drawn together with a smaller
        // pickbox.
        bool isPointSelectionMode = ViewModel.IsSelectingObjectsForModify ||
                                    ViewModel.ActiveTool == CadActiveTool.Area ||
                                    ViewModel.ActiveTool == CadActiveTool.Trim ||
                                    ViewModel.ActiveTool == CadActiveTool.Extend ||
                                    ViewModel.ActiveTool == CadActiveTool.FilletLine ||
                                    ViewModel.ActiveTool == CadActiveTool.ChamferLine ||
                                    ViewModel.ActiveTool == CadActiveTool.Explode ||
                                    (ViewModel.ActiveTool == CadActiveTool.Offset && ViewModel.ToolStep == 0) ||
                                    ((ViewModel.ActiveTool == CadActiveTool.RadialDimension || ViewModel.ActiveTool == CadActiveTool.DiameterDimension) && ViewModel.ToolStep == 0) ||
                                    (ViewModel.ActiveTool == CadActiveTool.AngularDimension && ViewModel.ToolStep < 2);

        // 만약 픽박스 드래그 걸치기 선택 중일 때는 십자선 오인을 방지하기 위해 숨김
        if (!_isBoxSelecting)
        {
            // Point-selection modes get only a pickbox and no crosshair lines.
            if (!isPointSelectionMode)
            {
                canvas.DrawLine(0, cy, _pixelWidth, cy, crosshairPaint);
                canvas.DrawLine(cx, 0, cx, _pixelHeight, crosshairPaint);
            }

            // A 5.5 px half-size pickbox is used for point selection and 4.5 px when no tool is
            // active.
            if (isPointSelectionMode || ViewModel.ActiveTool == CadActiveTool.None)
            {
                float pickSize = isPointSelectionMode ? 5.5f : 4.5f;
                canvas.DrawRect(cx - pickSize, cy - pickSize, pickSize * 2, pickSize * 2, crosshairPaint);
            }
        }

        string promptText = ViewModel.GetCursorDynamicPrompt(_isBoxSelecting);
        if (!string.IsNullOrEmpty(promptText))
        {
            using var promptFont = new SKFont(_koreanTypeface, 12f);
            float pw = promptFont.MeasureText(promptText) + 14f;
            float ph = 22f;
            float px = cx + 14f;
            float py = cy + 14f;
            // The prompt box moves to the left or above the cursor when it would come within 6 px
            // of the right or bottom edge. It is never placed closer than 6 px to the left or top
            // edge.
            if (px + pw > _pixelWidth - 6f) px = Math.Max(6f, cx - pw - 10f);
            if (py + ph > _pixelHeight - 6f) py = Math.Max(6f, cy - ph - 10f);

            var promptRect = SKRect.Create(px, py, pw, ph);
            using var shadowPaint = new SKPaint { Color = new SKColor(126, 132, 142, 238), Style = SKPaintStyle.Fill, IsAntialias = true };
            using var borderPaint = new SKPaint { Color = new SKColor(17, 24, 39), Style = SKPaintStyle.Stroke, StrokeWidth = 1.0f, IsAntialias = true };
            using var whiteTextPaint = new SKPaint { Color = new SKColor(255, 255, 255), Style = SKPaintStyle.Fill, IsAntialias = true };
            canvas.DrawRect(promptRect, shadowPaint);
            canvas.DrawRect(promptRect, borderPaint);
            canvas.DrawText(promptText, px + 7f, py + 15.5f, SKTextAlign.Left, promptFont, whiteTextPaint);
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // 마우스 이동 및 포인터 클릭 이벤트 핸들러
    // ═══════════════════════════════════════════════════════════════════════════
    private void CanvasHostGrid_MouseMove(object sender, MouseEventArgs e)
    {
        // Pointer position in canvas pixels is stored on every move. It is also what marks the
        // cursor as inside the canvas.
        _isMouseInCanvas = true;
        _mouseScreenPos = e.GetPosition(CanvasHostGrid);

        if (_isPanning)
        {
            // The pan is computed from the start position. Dragging 100 px right and 50 px down at
            // zoom 2.5 moves the center 40 left and 20 up in world units, so the drawing follows
            // the cursor. No snapping or dragging happens while panning.
            double dx = _mouseScreenPos.X - _panStartScreen.X;
            double dy = _mouseScreenPos.Y - _panStartScreen.Y;
            _viewCenterX = _panStartCenterX - (dx / _zoomScale);
            _viewCenterY = _panStartCenterY + (dy / _zoomScale);
            UpdateInlineTextEditorPosition();
            RenderCadViewport();
            return;
        }

        _rawCursorWorld = ScreenToWorld(_mouseScreenPos);
        var worldPt = _rawCursorWorld;

        _activePolarAngleDeg = null;
        // In selection-type states, snapping is skipped and the raw point is used. This covers no
        // tool, modify selection, box selection, pick steps of
        // Trim/Extend/Fillet/Chamfer/Explode/Area, the first Offset step, the first
        // radial/diameter step and the first two angular steps.
        bool isPointSelectionMode = ViewModel.ActiveTool == CadActiveTool.None ||
                                    ViewModel.IsSelectingObjectsForModify ||
                                    _isBoxSelecting ||
                                    ViewModel.ActiveTool == CadActiveTool.Area ||
                                    ViewModel.ActiveTool == CadActiveTool.Trim ||
                                    ViewModel.ActiveTool == CadActiveTool.Extend ||
                                    ViewModel.ActiveTool == CadActiveTool.FilletLine ||
                                    ViewModel.ActiveTool == CadActiveTool.ChamferLine ||
                                    ViewModel.ActiveTool == CadActiveTool.Explode ||
                                    (ViewModel.ActiveTool == CadActiveTool.Offset && ViewModel.ToolStep == 0) ||
                                    ((ViewModel.ActiveTool == CadActiveTool.RadialDimension || ViewModel.ActiveTool == CadActiveTool.DiameterDimension) && ViewModel.ToolStep == 0) ||
                                    (ViewModel.ActiveTool == CadActiveTool.AngularDimension && ViewModel.ToolStep < 2);

        if (isPointSelectionMode)
        {
            _currentOsnapHit = null;
        }
        else
        {
            if (ViewModel.IsSnapEnabled)
            {
                // Rounds to a 5-unit grid. 12.4 → 10 and 13 → 15; Math.Round's default
                // even-rounding sends exact halves such as 12.5 to 10.
                worldPt = new CadPoint2D(Math.Round(worldPt.X / 5.0) * 5.0, Math.Round(worldPt.Y / 5.0) * 5.0);
            }

            // 객스냅 후보 매칭
            double pixelThreshold = 12.0;
            // The osnap search radius is 12 screen pixels converted to world units, so it stays
            // constant on screen: 4.8 units at zoom 2.5.
            double worldRadius = pixelThreshold / _zoomScale;
            // The polyline's last vertex, or the first step point, is passed as the reference, and
            // the search runs from the raw cursor rather than the grid-snapped point.
            var previousPointForAngular = (ViewModel.ActiveTool == CadActiveTool.Polyline && ViewModel.ActivePolylinePoints.Count > 0)
                                          ? ViewModel.ActivePolylinePoints[^1] : ViewModel.StepPoint1;
            var polylinePts = (ViewModel.ActiveTool == CadActiveTool.Polyline) ? ViewModel.ActivePolylinePoints : null;
            _currentOsnapHit = Cad2DEngineService.FindNearestOsnap(ViewModel.Entities, ViewModel.GetVisibleLayerSet(), _rawCursorWorld, worldRadius, ViewModel.GetActiveOsnapFlags(), previousPointForAngular, polylinePts);

            // A found osnap replaces the grid-snapped point, except during a direct drag. Ortho
            // and polar apply only when no osnap applies and a step point exists.
            if (_currentOsnapHit.HasValue && !_isDirectDraggingSelection)
            {
                worldPt = _currentOsnapHit.Value.Point;
            }
            else if (ViewModel.StepPoint1.HasValue)
            {
                var refBase = (ViewModel.ActiveTool == CadActiveTool.Polyline && ViewModel.ActivePolylinePoints.Count > 0)
                              ? ViewModel.ActivePolylinePoints[^1]
                              : ViewModel.StepPoint1.Value;

                // Ortho keeps the larger axis difference. From base (0,0), cursor (30,10) becomes
                // (30,0), and (10,30) becomes (0,30).
                if (ViewModel.IsOrthoEnabled)
                {
                    double adx = Math.Abs(worldPt.X - refBase.X);
                    double ady = Math.Abs(worldPt.Y - refBase.Y);
                    if (adx >= ady) worldPt = new CadPoint2D(worldPt.X, refBase.Y);
                    else worldPt = new CadPoint2D(refBase.X, worldPt.Y);
                }
                else if (ViewModel.IsPolarEnabled)
                {
                    double pdx = worldPt.X - refBase.X;
                    double pdy = worldPt.Y - refBase.Y;
                    double pDist = Math.Sqrt((pdx * pdx) + (pdy * pdy));
                    if (pDist > 1e-4)
                    {
                        double rawDeg = Math.Atan2(pdy, pdx) * 180.0 / Math.PI;
                        // Polar snaps to multiples of 45° only within 4°. From (0,0), cursor (10,
                        // 10.7) at about 46.9° becomes (10.36, 10.36) at the same 14.64 distance.
                        // A cursor at 50° is 5° off and stays unsnapped.
                        double snappedDeg = Math.Round(rawDeg / 45.0) * 45.0;
                        if (Math.Abs(rawDeg - snappedDeg) <= 4.0)
                        {
                            double rad = snappedDeg * Math.PI / 180.0;
                            worldPt = new CadPoint2D(refBase.X + (pDist * Math.Cos(rad)), refBase.Y + (pDist * Math.Sin(rad)));
                            _activePolarAngleDeg = snappedDeg;
                        }
                    }
                }
            }
        }

        _effectiveCursorWorld = worldPt;
        // The coordinate readout shows the effective point, right-aligned to 9 characters with 2
        // decimals.
        ViewModel.CursorCoordText = $"X: {_effectiveCursorWorld.X,9:0.00}   Y: {_effectiveCursorWorld.Y,9:0.00}";

        // 객체 직접 끌기 이동 중에는 객스냅 위치가 아닌 원본 마우스 궤적 델타 추적 (Ortho/Polar 충돌 방지)
        if (_isDirectDraggingSelection && !ViewModel.IsReadOnlyViewerMode)
        {
            // The drag starts only once the raw cursor has moved 3.5 screen pixels from the press
            // point (1.4 units at zoom 2.5). After that it continues even if the cursor comes back
            // within the threshold.
            if (_directDragStartWorld.DistanceTo(_rawCursorWorld) * _zoomScale >= 3.5 || _directDragUndoSaved)
            {
                if (!_directDragUndoSaved)
                {
                    // The undo snapshot is taken before the first move, so one undo restores the
                    // pre-drag positions.
                    ViewModel.PushUndoSnapshot();
                    _directDragUndoSaved = true;
                }

                // The delta is taken from raw points, not snapped ones, so osnap, ortho and polar
                // cannot make the entities jump.
                double dx = _rawCursorWorld.X - _directDragLastWorld.X;
                double dy = _rawCursorWorld.Y - _directDragLastWorld.Y;

                var lockedLayers = ViewModel.GetLockedLayerSet();
                foreach (var ent in ViewModel.Entities)
                {
                    // Selected entities on locked layers stay in place while the rest move.
                    if (ent.IsSelected && !lockedLayers.Contains(ent.LayerName))
                    {
                        Cad2DEngineService.TransformEntityInPlace(ent, p => p.Offset(dx, dy));
                    }
                }
                // Stored so the next move applies only the new increment.
                _directDragLastWorld = _rawCursorWorld;
            }
        }

        RenderCadViewport();
    }

    private void CanvasHostGrid_MouseLeave(object sender, MouseEventArgs e)
    {
        // Clearing the flag hides the crosshair and prompt on the next frame.
        _isMouseInCanvas = false;
        RenderCadViewport();
    }

    /// <summary>
    /// Dispatches by button. Middle pans or fits. Right with Shift or Ctrl opens the osnap menu.
    /// Plain right cancels, confirms or finishes. Left runs box selection, command clicks,
    /// double-click editing, selection and drag start.
    /// </summary>
    private void CanvasHostGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // 캔버스의 임의 클릭 시 현재 인라인 에디터 저장
        if (_isInlineTextEditing && !InlineTextEditorBorder.IsMouseOver)
        {
            CommitInlineTextEditor();
        }

        // Position is refreshed here because a press can arrive without a preceding move.
        _mouseScreenPos = e.GetPosition(CanvasHostGrid);
        _rawCursorWorld = ScreenToWorld(_mouseScreenPos);

        if (e.ChangedButton == MouseButton.Middle)
        {
            // 중클릭 더블클릭(320ms 이내) 시 전체 도면 뷰 맞춤, 그 외에는 팬(Pan) 모드 진입
            var now = DateTime.Now;
            // A second middle press within 320 ms fits the extents. The timestamp is reset to
            // MinValue so a third quick press starts a pan instead of fitting again.
            if ((now - _lastMiddleDownTime).TotalMilliseconds <= 320)
            {
                ZoomToExtents();
                _lastMiddleDownTime = DateTime.MinValue; // 리셋
            }
            else
            {
                _lastMiddleDownTime = now;
                _isPanning = true;
                _panStartScreen = _mouseScreenPos;
                _panStartCenterX = _viewCenterX;
                _panStartCenterY = _viewCenterY;
                // Capture keeps move and release events coming to the grid while the cursor is
                // outside it.
                CanvasHostGrid.CaptureMouse();
            }
        }
        else if (e.ChangedButton == MouseButton.Right && (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0)
        {
            // Shift / Ctrl 키 조합의 우클릭은 오스냅 단축키 팝업 메뉴창 오픈
            OpenOsnapContextMenu();
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Right)
        {
            // A right click during box selection abandons the box without selecting.
            if (_isBoxSelecting)
            {
                _isBoxSelecting = false;
                CanvasHostGrid.ReleaseMouseCapture();
                RenderCadViewport();
                return;
            }

            // While selecting for a modify command, right click confirms the selection if the view
            // model accepts it. Otherwise handling falls through.
            if (ViewModel.IsSelectingObjectsForModify && ViewModel.ConfirmModifySelectionAndProceed())
            {
                return;
            }

            // A polyline with two or more vertices is finished. Any other active tool is
            // cancelled, and with no tool the empty name is passed to ActivateToolByName.
            if (ViewModel.ActiveTool == CadActiveTool.Polyline && ViewModel.ActivePolylinePoints.Count >= 2)
            {
                ViewModel.CommitActivePolyline(false);
            }
            else if (ViewModel.ActiveTool != CadActiveTool.None)
            {
                ViewModel.CancelCurrentCommandAndSelection();
            }
            else
            {
                ViewModel.ActivateToolByName(string.Empty);
            }
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            // Shift is read from the physical keys at click time and passed on as the add/toggle
            // modifier.
            bool isShiftPressed = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            // The pick radius is 8 screen pixels in world units: 3.2 at zoom 2.5.
            double pickRadiusWorld = 8.0 / _zoomScale;

            // 박스 셀렉션 진행 중 좌클릭 시 확정
            if (_isBoxSelecting)
            {
                // The second left click of a click-click box selection finishes it, like a release
                // after a drag.
                FinishBoxSelection(isShiftPressed);
                return;
            }

            // For Trim and Extend, clicking an entity sends the raw point to the command. Clicking
            // empty space starts a crossing box that FinishBoxSelection turns into a crossing trim
            // or extend.
            if (ViewModel.ActiveTool == CadActiveTool.Trim || ViewModel.ActiveTool == CadActiveTool.Extend)
            {
                var clickedEntity = Cad2DEngineService.HitTestEntity(ViewModel.Entities, ViewModel.GetVisibleLayerSet(), ViewModel.GetLockedLayerSet(), _rawCursorWorld, pickRadiusWorld);
                if (clickedEntity != null)
                {
                    // 객체를 직접 클릭한 경우 즉시 명령 디스패치
                    ViewModel.HandleCanvasLeftClick(_rawCursorWorld, isShiftPressed, pickRadiusWorld);
                    ViewModel.OneShotOsnapOverride = null;
                    return;
                }
                else
                {
                    // 빈 공간을 클릭했다면, 박스 윈도우(Window) 혹은 교차(Crossing) 선택 드래그로 우회 진입
                    _isBoxSelecting = true;
                    _boxSelectStartWorld = _rawCursorWorld;
                    CanvasHostGrid.CaptureMouse();
                    RenderCadViewport();
                    return;
                }
            }

            // Command clicks use the snapped point. The one-shot osnap override is cleared after
            // each such click.
            if (ViewModel.ActiveTool != CadActiveTool.None && !ViewModel.IsSelectingObjectsForModify)
            {
                // 매치된 유효 오스냅 대상 확정 포인트(_effectiveCursorWorld)를 클릭 이벤트로 디스패치
                ViewModel.HandleCanvasLeftClick(_effectiveCursorWorld, isShiftPressed, pickRadiusWorld);

                // 1회성 오스냅 지정은 클릭 확정 시 클리어
                ViewModel.OneShotOsnapOverride = null;
                return;
            }

            // With no command running, a hit test at the raw point decides between selecting an
            // entity and starting a box.
            var hitEnt = Cad2DEngineService.HitTestEntity(ViewModel.Entities, ViewModel.GetVisibleLayerSet(), ViewModel.GetLockedLayerSet(), _rawCursorWorld, pickRadiusWorld);

            if (hitEnt != null)
            {
                // Double-click is handled only outside modify selection, and read-only mode blocks
                // it with a status message.
                if (!ViewModel.IsSelectingObjectsForModify && e.ClickCount == 2)
                {
                    if (ViewModel.IsReadOnlyViewerMode)
                    {
                        _isDirectDraggingSelection = false;
                        CanvasHostGrid.ReleaseMouseCapture();
                        ViewModel.StatusMessage = "뷰어 전용 모드에서는 도면 문자를 수정할 수 없습니다.";
                        e.Handled = true;
                        return;
                    }

                    // Text and dimensions with non-empty text open the inline editor at their text
                    // position. Otherwise handling continues to the selection below.
                    if (hitEnt.Kind == CadEntityKind.Text || hitEnt.Kind == CadEntityKind.Dimension)
                    {
                        if (!string.IsNullOrEmpty(hitEnt.TextValue))
                        {
                            StartInlineTextEditor(hitEnt.TextPosition, hitEnt);
                            e.Handled = true;
                            return;
                        }
                    }
                    else if (hitEnt.Kind == CadEntityKind.Block)
                    {
                        // Drag state and capture are cleared first because the first click of the
                        // double-click may have started a direct drag.
                        _isDirectDraggingSelection = false;
                        CanvasHostGrid.ReleaseMouseCapture();

                        // 1) 블록 참조 내부의 개별 자식 문자(BlockAttribute)를 정확히 클릭하여 픽했는지 자식 레벨 판별
                        var clickedChild = Cad2DEngineService.FindHitBlockAttributeSubEntity(hitEnt, _rawCursorWorld, pickRadiusWorld * 1.5);
                        // A hit on one attribute inside the block, within 1.5 × the pick radius,
                        // edits just that attribute inline.
                        if (clickedChild != null)
                        {
                            StartInlineTextEditor(clickedChild.TextPosition, clickedChild);
                            e.Handled = true;
                            return;
                        }

                        // 2) 블록 외곽선 몸체 또는 헤더 영역을 더블클릭한 경우, 블록 내부에 속성 문자가 있으면 다중 속성 그룹 폼 노출
                        var attributes = Cad2DEngineService.CollectAllBlockAttributes(hitEnt);
                        // Otherwise, if the block has attributes, they are edited together in a
                        // modal dialog. Blocks without attributes only get a status message.
                        if (attributes.Count > 0)
                        {
                            var attEditor = new CadBlockAttributeEditorWindow(this, ViewModel, hitEnt, attributes);
                            attEditor.ShowDialog();
                            RenderCadViewport();
                            e.Handled = true;
                            return;
                        }
                        else
                        {
                            ViewModel.StatusMessage = "선택한 블록 [" + hitEnt.BlockName + "]에는 수정 가능한 블록 속성 문자(Attribute)가 없습니다. 블록 내부 일반 문자를 수정하려면 [💥 분해 (X)] 명령을 사용하세요.";
                            e.Handled = true;
                            return;
                        }
                    }
                }

                // Shift toggles the hit entity. A plain click only adds it, so clicking an already
                // selected entity keeps it selected for dragging.
                if (isShiftPressed)
                {
                    hitEnt.IsSelected = !hitEnt.IsSelected;
                }
                else
                {
                    if (!hitEnt.IsSelected) hitEnt.IsSelected = true;
                }

                // The selected count is recounted over all entities, because earlier selections
                // may still be active.
                ViewModel.SelectedEntityCount = ViewModel.Entities.Count(x => x.IsSelected);
                ViewModel.SyncPropertyCombosFromSelection();

                if (ViewModel.IsSelectingObjectsForModify)
                {
                    ViewModel.StatusMessage = $"객체 선택됨 (현재 {ViewModel.SelectedEntityCount}개) — 계속 선택하거나 Enter/Space/우클릭으로 선택을 확정하세요.";
                }
                else if (hitEnt.IsSelected && !ViewModel.IsReadOnlyViewerMode)
                {
                    // A plain or Shift click that leaves the entity selected arms a direct drag;
                    // edits are not blocked by read-only mode. The drag begins only after the 3.5
                    // px threshold in MouseMove.
                    _isDirectDraggingSelection = true;
                    _directDragStartWorld = _rawCursorWorld;
                    _directDragLastWorld = _rawCursorWorld;
                    _directDragUndoSaved = false;
                    CanvasHostGrid.CaptureMouse();
                }

                RenderCadViewport();
            }
            else
            {
                // A press on empty space starts a box at the raw point. It is finished either by a
                // release after moving more than 6 px or by a second left click.
                _isBoxSelecting = true;
                _boxSelectStartWorld = _rawCursorWorld;
                CanvasHostGrid.CaptureMouse();
                RenderCadViewport();
            }
        }
    }

    /// <summary>
    /// Handles a key while the osnap menu is open. Escape closes it and S opens settings; a mapped
    /// letter closes it, sets a one-shot override and redraws. It returns true only when the key
    /// was used, so callers can stop processing.
    /// </summary>
    private bool TryHandleOsnapContextMenuShortcut(KeyEventArgs ke)
    {
        var menu = _activeOsnapContextMenu;
        if (menu == null || !menu.IsOpen) return false;

        // IME 한글 입력 상태에서도 메뉴 단축키 룩업 보장
        var effectiveKey = ke.Key == Key.ImeProcessed ? ke.ImeProcessedKey : ke.Key;
        // Under the Korean IME, letter keys arrive as ImeProcessed, so the real key is read from
        // ImeProcessedKey. This makes E still mean endpoint with Hangul input active.
        if (effectiveKey == Key.Escape)
        {
            menu.IsOpen = false;
            ke.Handled = true;
            return true;
        }
        else if (effectiveKey == Key.S) // S 설정창 단축키
        {
            menu.IsOpen = false;
            ke.Handled = true;
            OsnapSettingsButton_Click(this, new RoutedEventArgs());
            return true;
        }
        else if (OsnapShortcutMap.TryGetValue(effectiveKey, out var item))
        {
            menu.IsOpen = false;
            ke.Handled = true;
            // The override stores the mode with its Korean name. The item's Click handler calls
            // the same method, so keyboard and mouse choices take the same path.
            ViewModel.SetOneShotOsnapOverride(item.Mode, item.KorName);
            RenderCadViewport();
            return true;
        }
        return false;
    }

    /// <summary>
    /// A new menu is built on every Shift/Ctrl right click. Its items use the same letters as
    /// OsnapShortcutMap, so the two must be changed together.
    /// </summary>
    private void OpenOsnapContextMenu()
    {
        var menu = new ContextMenu
        {
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)), // #0F172A Slate
            Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)), // #F8FAFC White
            BorderBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248)), // #38BDF8 Blue
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            Focusable = true
        };
        // Stored so Window_PreviewKeyDown can route shortcut keys to this menu even when keyboard
        // focus is elsewhere.
        _activeOsnapContextMenu = menu;

        // Local helper that adds one menu item. The underscore in the header marks the WPF access
        // key, and InputGestureText only displays the letter.
        void AddOsnapItem(string header, string shortcutKeyText, CadOsnapMode mode, string korName)
        {
            var item = new MenuItem
            {
                Header = header,
                InputGestureText = shortcutKeyText,
                Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                FontSize = 12.0
            };
            item.Click += (s, e) =>
            {
                ViewModel.SetOneShotOsnapOverride(mode, korName);
                RenderCadViewport();
            };
            menu.Items.Add(item);
        }

        // Same modes and Korean names as OsnapShortcutMap. The O item sets mode None, which the
        // map labels as turning snap off.
        AddOsnapItem("□ 끝점 (_Endpoint)", "E", CadOsnapMode.Endpoint, "끝점");
        AddOsnapItem("△ 중간점 (_Midpoint)", "M", CadOsnapMode.Midpoint, "중간점");
        AddOsnapItem("○ 중심점 (_Center)", "C", CadOsnapMode.Center, "중심점");
        AddOsnapItem("✳ 기하중심 (_Geometric Center)", "G", CadOsnapMode.GeometricCenter, "기하중심");
        AddOsnapItem("⊕ 노드 (_Node)", "N", CadOsnapMode.Node, "노드");
        AddOsnapItem("◇ 사분점 (_Quadrant)", "Q", CadOsnapMode.Quadrant, "사분점");
        AddOsnapItem("✕ 교차점 (_Intersection)", "I", CadOsnapMode.Intersection, "교차점");
        AddOsnapItem("⊥ 직교점 (_Perpendicular)", "P", CadOsnapMode.Perpendicular, "직교점");
        AddOsnapItem("⊙ 접점 (_Tangent)", "T", CadOsnapMode.Tangent, "접점");
        AddOsnapItem("⋈ 근처점 (Nea_rest)", "R", CadOsnapMode.Nearest, "근처점");
        AddOsnapItem("⊘ 없음 (N_one)", "O", CadOsnapMode.None, "스냅 끄기");

        menu.Items.Add(new Separator { Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)) });

        var configMenu = new MenuItem
        {
            Header = "⚙ 오스냅 설정 (_Osnap Settings)...",
            InputGestureText = "S",
            Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
            FontWeight = FontWeights.Bold,
            FontSize = 12.0
        };
        configMenu.Click += (s, e) =>
        {
            OsnapSettingsButton_Click(this, new RoutedEventArgs());
        };
        menu.Items.Add(configMenu);

        // 메뉴에 키보드 포커스가 있을 때의 단축키 처리
        menu.PreviewKeyDown += (s, ke) =>
        {
            TryHandleOsnapContextMenuShortcut(ke);
        };

        // Focus moves into the menu when it opens, so its own PreviewKeyDown sees the shortcut
        // letters.
        menu.Opened += (s, e) => menu.Focus();
        // Detached again on close, so a later plain right-click keeps its cancel/finish action
        // and does not pop this menu up.
        menu.Closed += (s, e) => CanvasHostGrid.ContextMenu = null;

        // 캔버스에 컨텍스트 메뉴 연결 후 즉시 표시 (Ctrl/Shift 우클릭)
        CanvasHostGrid.ContextMenu = menu;
        // The menu is attached to the canvas and opened immediately, anchored to the grid.
        menu.PlacementTarget = CanvasHostGrid;
        menu.IsOpen = true;
    }

    /// <summary>
    /// A middle release ends panning. A left release ends a direct drag, or finishes box selection
    /// if the box has moved far enough.
    /// </summary>
    private void CanvasHostGrid_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && _isPanning)
        {
            _isPanning = false;
            CanvasHostGrid.ReleaseMouseCapture();
            RenderCadViewport();
        }
        else if (e.ChangedButton == MouseButton.Left && _isDirectDraggingSelection)
        {
            _isDirectDraggingSelection = false;
            CanvasHostGrid.ReleaseMouseCapture();

            // The status message is set only when the drag actually moved entities. ΔX/ΔY are the
            // total offset from the press point.
            if (_directDragUndoSaved)
            {
                double finalDX = _directDragLastWorld.X - _directDragStartWorld.X;
                double finalDY = _directDragLastWorld.Y - _directDragStartWorld.Y;
                ViewModel.StatusMessage = $"객체 드래그 이동 완료 (ΔX = {finalDX:0.00} mm, ΔY = {finalDY:0.00} mm)";
            }

            RenderCadViewport();
        }
        else if (e.ChangedButton == MouseButton.Left && _isBoxSelecting)
        {
            var releaseScreenPos = e.GetPosition(CanvasHostGrid); // 마우스 해제 좌표
            var startScreenPt = WorldToScreen(_boxSelectStartWorld);

            // A release within 6 px of the start in both directions leaves box selection active,
            // so a second click can finish it instead.
            if (Math.Abs(releaseScreenPos.X - startScreenPt.X) > 6.0 || Math.Abs(releaseScreenPos.Y - startScreenPt.Y) > 6.0)
            {
                bool isShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                FinishBoxSelection(isShift);
            }
        }
    }

    /// <summary>
    /// Ends the box and applies it. Trim and Extend use it as a crossing fence; otherwise entities
    /// are selected in window or crossing mode, and Shift is passed on to ApplyBoxSelection.
    /// </summary>
    private void FinishBoxSelection(bool isShift)
    {
        _isBoxSelecting = false;
        CanvasHostGrid.ReleaseMouseCapture();

        if (ViewModel.ActiveTool == CadActiveTool.Trim)
        {
            // The raw start and end points go to the view model, and no entity selection is
            // changed here.
            ViewModel.ExecuteCrossingTrim(_boxSelectStartWorld, _rawCursorWorld);
            return;
        }
        else if (ViewModel.ActiveTool == CadActiveTool.Extend)
        {
            ViewModel.ExecuteCrossingExtend(_boxSelectStartWorld, _rawCursorWorld);
            return;
        }

        var startScreenPt = WorldToScreen(_boxSelectStartWorld);
        // Window or crossing is decided by the last cursor pixel position relative to the start,
        // matching the color the overlay used.
        bool crossing = _mouseScreenPos.X < startScreenPt.X; // 왼쪽 -> 오른쪽 드래그는 윈도우 선택, 반대는 크로싱(Crossing)

        // 스트레치 모드 시 크로싱 박스 리스트에 등록
        if (ViewModel.ActiveTool == CadActiveTool.Stretch && ViewModel.IsSelectingObjectsForModify && !isShift)
        {
            // In Stretch selection, each box drawn without Shift is remembered as a crossing
            // region, and the stretch preview moves geometry inside these regions.
            ViewModel.StretchCrossingBoxes.Add(CadBoundingBox2D.FromPoints(new[] { _boxSelectStartWorld, _rawCursorWorld }));
        }

        Cad2DEngineService.ApplyBoxSelection(ViewModel.Entities, ViewModel.GetVisibleLayerSet(), ViewModel.GetLockedLayerSet(), _boxSelectStartWorld, _rawCursorWorld, crossing, isShift);

        // Recounted after the engine updates the flags, so the status text and property combos
        // reflect the true selection.
        ViewModel.SelectedEntityCount = ViewModel.Entities.Count(x => x.IsSelected);
        ViewModel.SyncPropertyCombosFromSelection();

        if (ViewModel.IsSelectingObjectsForModify)
        {
            ViewModel.StatusMessage = $"{(crossing ? "걸치기(Crossing)" : "윈도우(Window)")} 선택: 총 {ViewModel.SelectedEntityCount}개 선택됨 — Enter/Space/우클릭으로 선택을 확정하세요.";
        }
        else
        {
            ViewModel.StatusMessage = $"{(crossing ? "걸치기(Crossing)" : "윈도우(Window)")} 선택 완료: 현재 선택 객체 {ViewModel.SelectedEntityCount}개";
        }
        RenderCadViewport();
    }

    /// <summary>
    /// Zooms about the cursor: the world point under the cursor before the zoom stays under it
    /// afterward.
    /// </summary>
    private void CanvasHostGrid_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        _mouseScreenPos = e.GetPosition(CanvasHostGrid);
        var worldPos = ScreenToWorld(_mouseScreenPos);

        // Each notch multiplies or divides by 1.22. Only the sign of Delta matters, so a fast
        // wheel does not zoom more per event.
        double zoomFactor = e.Delta > 0 ? 1.22 : (1.0 / 1.22);
        _zoomScale = Math.Clamp(_zoomScale * zoomFactor, 0.01, 1000.0);

        // Solves the center so the anchor point keeps its pixel position. On an 800×600 canvas at
        // scale 2.5 with center X 210, cursor X 600 is world 290. At the new scale 3.05, the
        // center becomes 290 − 200/3.05 ≈ 224.43, and 290 still maps to pixel 600.
        _viewCenterX = worldPos.X - ((_mouseScreenPos.X - (_pixelWidth * 0.5)) / _zoomScale);
        _viewCenterY = worldPos.Y + ((_mouseScreenPos.Y - (_pixelHeight * 0.5)) / _zoomScale);

        UpdateInlineTextEditorPosition();
        RenderCadViewport();
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // 키보드 단축키 핸들러
    // ═══════════════════════════════════════════════════════════════════════════
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The osnap menu gets first claim on keys, so its letters are not consumed as command
        // shortcuts.
        if (TryHandleOsnapContextMenuShortcut(e)) return;

        // 인라인 텍스트 편집기 내부에 포커스가 있으면 전역 단축키 무시
        if (_isInlineTextEditing && (InlineTextEditorBox.IsKeyboardFocused || IsDescendantOf(Keyboard.FocusedElement as DependencyObject, InlineTextEditorBorder))) return;

        // 1) Escape 키: 박스 선택/드래그 해제 및 현재 명령과 선택 취소
        if (e.Key == Key.Escape)
        {
            // Escape clears box and drag state before cancelling, so no stale capture or rubber
            // band remains.
            _isBoxSelecting = false;
            _isDirectDraggingSelection = false;
            CanvasHostGrid.ReleaseMouseCapture();
            ViewModel.CancelCurrentCommandAndSelection();
            e.Handled = true;
            return;
        }
        // 2) Space/Enter 키: 커맨드 입력창 외의 TextBox에 포커스가 없을 때 선택 확정/명령 종료/명령 실행
        else if ((e.Key == Key.Space || e.Key == Key.Enter) &&
                 Keyboard.Modifiers == ModifierKeys.None &&
                 !(Keyboard.FocusedElement is TextBox focusedTextBox && focusedTextBox != CommandInputBox))
        {
            // Space or Enter without modifiers, while no TextBox other than the command box has
            // focus, drops any open box and then advances the command flow.
            if (_isBoxSelecting)
            {
                _isBoxSelecting = false;
                CanvasHostGrid.ReleaseMouseCapture();
            }

            // With an empty command line, the key confirms the modify selection, ends the active
            // tool, or runs ExecuteCommandLineInput. With typed text, the text is always run.
            if (string.IsNullOrWhiteSpace(ViewModel.CommandInputText))
            {
                if (ViewModel.IsSelectingObjectsForModify)
                {
                    ViewModel.ConfirmModifySelectionAndProceed();
                }
                else if (ViewModel.ActiveTool != CadActiveTool.None)
                {
                    ViewModel.TerminateActiveCommandBySpaceOrEnter();
                }
                else
                {
                    ViewModel.ExecuteCommandLineInput(_effectiveCursorWorld);
                }
            }
            else
            {
                ViewModel.ExecuteCommandLineInput(_effectiveCursorWorld);
            }
            e.Handled = true;
            return;
        }
        // 3) 기능 키 토글 (F8/F9/F10/F3/F7)
        else if (e.Key == Key.F8)
        {
            // Each function key flips one drafting aid and reports its new state in the status
            // bar.
            ViewModel.IsOrthoEnabled = !ViewModel.IsOrthoEnabled;
            ViewModel.StatusMessage = "직교 모드 (ORTHO): " + (ViewModel.IsOrthoEnabled ? "켜짐" : "꺼짐");
            e.Handled = true;
            return;
        }
        else if (e.Key == Key.F9)
        {
            ViewModel.IsSnapEnabled = !ViewModel.IsSnapEnabled;
            ViewModel.StatusMessage = "그리드 스냅 (SNAP): " + (ViewModel.IsSnapEnabled ? "켜짐" : "꺼짐");
            e.Handled = true;
            return;
        }
        else if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))
        {
            // Windows delivers F10 as a system key, so the check also looks at SystemKey.
            ViewModel.IsPolarEnabled = !ViewModel.IsPolarEnabled;
            ViewModel.StatusMessage = "극좌표 추적 (POLAR): " + (ViewModel.IsPolarEnabled ? "켜짐" : "꺼짐");
            e.Handled = true;
            return;
        }
        else if (e.Key == Key.F3)
        {
            // F3 redraws at once, because the next frame depends on the osnap setting.
            ViewModel.IsOsnapEnabled = !ViewModel.IsOsnapEnabled;
            ViewModel.StatusMessage = "객체 스냅 (OSNAP): " + (ViewModel.IsOsnapEnabled ? "켜짐" : "꺼짐");
            RenderCadViewport();
            e.Handled = true;
            return;
        }
        else if (e.Key == Key.F7)
        {
            ViewModel.IsGridEnabled = !ViewModel.IsGridEnabled;
            ViewModel.StatusMessage = "모눈 그리드 (GRID): " + (ViewModel.IsGridEnabled ? "켜짐" : "꺼짐");
            e.Handled = true;
            return;
        }
        else if (e.Key == Key.Delete && !(Keyboard.FocusedElement is TextBox))
        {
            // Delete erases selected entities unless a TextBox has focus, where the key stays with
            // the text.
            if (ViewModel.IsReadOnlyViewerMode)
            {
                ViewModel.StatusMessage = "뷰어 전용 모드입니다 (객체 삭제 잠금).";
                e.Handled = true;
                return;
            }
            ViewModel.EraseSelectedEntities();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
        {
            // Undo and redo are blocked in read-only mode with a status message.
            if (ViewModel.IsReadOnlyViewerMode)
            {
                ViewModel.StatusMessage = "뷰어 전용 모드입니다 (편집 잠금).";
                e.Handled = true;
                return;
            }
            ViewModel.UndoLastAction();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y)
        {
            if (ViewModel.IsReadOnlyViewerMode)
            {
                ViewModel.StatusMessage = "뷰어 전용 모드입니다 (편집 잠금).";
                e.Handled = true;
                return;
            }
            ViewModel.RedoLastAction();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S)
        {
            if (ViewModel.IsReadOnlyViewerMode)
            {
                ViewModel.StatusMessage = "뷰어 전용 모드에서는 도면을 저장할 수 없습니다 (PDF 변환 가능).";
                e.Handled = true;
                return;
            }
            // Ctrl+S needs exactly Control, so Ctrl+Shift+S is not caught here and reaches the
            // local-copy save below.
            ViewModel.SaveCadFileCommand.Execute(null);
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.S)
        {
            if (ViewModel.IsReadOnlyViewerMode)
            {
                ViewModel.StatusMessage = "뷰어 전용 모드에서는 도면을 저장할 수 없습니다 (PDF 변환 가능).";
                e.Handled = true;
                return;
            }
            ViewModel.SaveLocalCadCopyCommand.Execute(null);
            e.Handled = true;
        }
        // 플롯 인쇄 창 표시 (Ctrl + P)
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.P)
        {
            // Ctrl+P opens the print dialog even in read-only mode.
            ExecuteDirectPrintDialog();
            e.Handled = true;
        }
        // 선택 도구 전환 (V)
        else if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.V && string.IsNullOrEmpty(ViewModel.CommandInputText) && !(Keyboard.FocusedElement is TextBox))
        {
            // V switches to the select tool only when the command line is empty and no TextBox has
            // focus.
            ViewModel.ActivateToolByName("SELECT");
            e.Handled = true;
        }
        // 단축키 입력 시 즉시 커맨드 라인 포커스 (문자 키 범위: A~Z / 0~9)
        else if (!(Keyboard.FocusedElement is TextBox) && Keyboard.Modifiers == ModifierKeys.None && ((e.Key >= Key.A && e.Key <= Key.Z) || (e.Key >= Key.D0 && e.Key <= Key.D9)))
        {
            // A bare letter or top-row digit moves focus to the command line with the caret at the
            // end. The event is left unhandled.
            CommandInputBox.Focus();
            CommandInputBox.CaretIndex = CommandInputBox.Text.Length;
        }
    }

    /// <summary>
    /// Enter or Space in the command box runs the typed command with the snapped cursor point as
    /// context.
    /// </summary>
    private void CommandInputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Space)
        {
            ViewModel.ExecuteCommandLineInput(_effectiveCursorWorld);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs the typed command, then returns focus to the command box for the next entry.
    /// </summary>
    private void ExecuteCommandButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ExecuteCommandLineInput(_effectiveCursorWorld);
        CommandInputBox.Focus();
    }

    /// <summary>
    /// The settings dialog is modal and owned by this window. The canvas is redrawn afterward
    /// because osnap settings affect markers.
    /// </summary>
    private void OsnapSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var osnapSettingsWindow = new CadOsnapSettingsWindow(ViewModel)
        {
            Owner = this
        };
        osnapSettingsWindow.ShowDialog();
        RenderCadViewport();
    }

    /// <summary>
    /// Modal layer manager. The redraw afterward reflects any visibility or color changes made in
    /// it.
    /// </summary>
    private void OpenLayerManagerDialog()
    {
        var win = new CadLayerManagerWindow(this, ViewModel);
        win.ShowDialog();
        RenderCadViewport();
    }

    private void OpenDimStyleManagerDialog()
    {
        // Not opened in read-only mode.
        if (ViewModel.IsReadOnlyViewerMode) return;
        var win = new CadDimStyleManagerWindow(this, ViewModel);
        win.ShowDialog();
        RenderCadViewport();
    }

    private void OpenMultiSheetManagerDialog()
    {
        var win = new CadMultiSheetManagerWindow(this, ViewModel);
        win.ShowDialog();
        RenderCadViewport();
    }

    /// <summary>
    /// Not opened in read-only mode. The dialog receives the current parameters and selected count.
    /// </summary>
    private void OpenArrayDialog()
    {
        if (ViewModel.IsReadOnlyViewerMode) return;
        var dlg = new CadArrayDialogWindow(ViewModel.CurrentArrayParameters, ViewModel.SelectedEntityCount)
        {
            Owner = this
        };
        bool? result = dlg.ShowDialog();

        // A request to pick the center on the canvas takes priority over the dialog result. The
        // parameters are stored and a polar center pick starts.
        if (dlg.RequestPickCenterPoint)
        {
            ViewModel.CurrentArrayParameters = dlg.Parameters;
            ViewModel.StartPolarArrayCenterPick();
            CanvasHostGrid.Focus();
            RenderCadViewport();
            return;
        }

        // Only an OK result runs the array. Either way, keyboard focus returns to the canvas.
        if (result == true)
        {
            ViewModel.ExecuteArrayWithParameters(dlg.Parameters);
        }
        CanvasHostGrid.Focus();
        RenderCadViewport();
    }

    /// <summary>
    /// Shows the copy cursor only for file drops. Other data is refused.
    /// </summary>
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Only .dwg and .dxf files, checked without case, are loaded. If none qualify, an information
    /// box is shown and nothing loads.
    /// </summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths == null || paths.Length == 0) return;

        var validCadFiles = paths.Where(f =>
        {
            var ext = Path.GetExtension(f).ToLowerInvariant();
            return ext == ".dwg" || ext == ".dxf";
        }).ToList();

        if (validCadFiles.Count == 0)
        {
            MessageBox.Show("지원되는 2D CAD 파일(.dwg, .dxf)을 드롭해 주세요.", "파일 형식 안내", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Files load one after another in drop order, followed by a single zoom to extents.
        foreach (var file in validCadFiles)
        {
            await ViewModel.LoadCadFileInternalAsync(file);
        }

        await Dispatcher.InvokeAsync(ZoomToExtents, DispatcherPriority.Render);
    }

    /// <summary>
    /// 인쇄 미리보기 및 플롯 설정 창 직접 표시
    /// </summary>
    private void ExecuteDirectPrintDialog()
    {
        // An empty drawing shows a notice instead of the print window.
        if (ViewModel.Entities.Count == 0)
        {
            MessageBox.Show("출력할 도면 엔티티가 없습니다.", "플롯 인쇄 안내", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The print title is the part number, or the current file name without extension when
            // the part number is blank.
            string drawingTitle = !string.IsNullOrWhiteSpace(ViewModel.PartItem.PartNo) ? ViewModel.PartItem.PartNo : Path.GetFileNameWithoutExtension(ViewModel.CurrentFilePath);
            var printWindow = new CadPrintPreviewWindow(
                ViewModel.Entities,
                ViewModel.GetVisibleLayerSet(),
                ViewModel.GetEffectiveExtents(),
                GetCurrentViewportWorldBounds(),
                ViewModel.CustomPlotWindowBounds,
                ViewModel.UsePlotWindowArea,
                ViewModel.UseMonochromeCtb,
                ViewModel.IsLineWeightEnabled,
                ViewModel.IsPlotA3Paper,
                drawingTitle,
                ViewModel.CurrentFilePath,
                ViewModel.EngineService,
                ViewModel.SelectedPlotStyleFileName,
                ViewModel.IsColorDependentPlotStyle)
            {
                Owner = this
            };
            bool? result = printWindow.ShowDialog();

            // A request to pick a plot window closes the dialog flow and starts the PLOTWIN tool.
            // The reopen flag is set so the view model can show the print preview again after the
            // pick.
            if (printWindow.PickWindowRequested)
            {
                ViewModel.ReopenPrintPreviewAfterWindowPick = true;
                ViewModel.ActivateToolByName("PLOTWIN");
                return;
            }

            // Only an OK result copies the plot options back. A3 is set when the paper code is
            // exactly "A3"; otherwise it is off.
            if (result == true)
            {
                var opts = printWindow.SelectedOptions;
                ViewModel.UseMonochromeCtb = opts.UseMonochromeCtb;
                ViewModel.SelectedPlotStyleFileName = opts.SelectedPlotStyleFileName;
                ViewModel.IsLineWeightEnabled = opts.ShowLineWeights;
                ViewModel.IsPlotA3Paper = (opts.PaperSizeCode == "A3");

                if (!string.IsNullOrWhiteSpace(printWindow.PrintSummaryReport))
                {
                    ViewModel.StatusMessage = printWindow.PrintSummaryReport!;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while building or showing the print window is logged with the file path
            // and shown in an error box, not propagated.
            AppLogger.LogError("2D 도면 인쇄 미리보기 실행 실패", ex, "Cad2D", ViewModel.CurrentFilePath);
            MessageBox.Show("인쇄 미리보기 실행 중 오류가 발생했습니다:\n" + ex.Message, "플롯 인쇄 오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // 자원 반환
    // ═══════════════════════════════════════════════════════════════════════════
    public void Dispose()
    {
        // Safe to call more than once; later calls return at once. Setting the flag also makes
        // RenderCadViewport a no-op from then on.
        if (_isDisposed) return;
        _isDisposed = true;

        // Removes exactly the handlers added in the constructor, so the view model no longer calls
        // into this window.
        ViewModel.RequestCanvasRedraw -= RenderCadViewport;
        ViewModel.RequestZoomExtents -= ZoomToExtents;
        ViewModel.RequestDirectPrintDialog -= ExecuteDirectPrintDialog;
        ViewModel.RequestStartInlineTextEdit -= StartInlineTextEditor;
        ViewModel.RequestOpenLayerManagerDialog -= OpenLayerManagerDialog;
        ViewModel.RequestOpenDimStyleManagerDialog -= OpenDimStyleManagerDialog;
        ViewModel.RequestOpenMultiSheetManagerDialog -= OpenMultiSheetManagerDialog;
        ViewModel.RequestOpenArrayDialog -= OpenArrayDialog;

        // XAML Image 소스 안전 해제
        CadViewportImage.Source = null;
        // The bitmap reference is dropped after the Image source is cleared, so neither still
        // points at it.
        _canvasBitmap = null;

        // 네이티브 Skia 자원 회수
        _koreanTypeface.Dispose();
    }
}
