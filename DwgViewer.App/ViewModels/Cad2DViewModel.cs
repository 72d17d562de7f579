/*
 * Holds the state of a 2D CAD viewer/editor: viewer or editor mode, the active drawing tool and
 * its step points, snap and ortho switches, and plot-window options. Drafting defaults are saved
 * to and restored from a JSON file in the user's local application data folder. A blank drawing
 * can be built with default layers, dimension styles, text styles and one sheet region. The
 * drawing state is kept per document tab: InitializeBlankDrawing first snapshots the current
 * drawing into the active tab, then rebuilds everything and registers a new tab, which
 * RegisterAndActivateTab snapshots again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;
using System.IO;
using System.Text.Json;

namespace DwgViewer.App.ViewModels
{
    // =========================================================================
    // WPF 캔버스 전용 CAD 2D 제도 뷰어 / 에디터 (통합 상용형)
    // =========================================================================
    public partial class Cad2DViewModel : ObservableObject
    {
        /// <summary>
        /// The three computed members below all derive from this flag, and RefreshWindowTitle
        /// places ModeBadgeText in the window title.
        /// </summary>
        [ObservableProperty]
        private bool _isReadOnlyViewerMode = false;

        public bool IsEditModeEnabled => !IsReadOnlyViewerMode;
        public string ModeBadgeText => IsReadOnlyViewerMode ? "VIEWER" : "EDITOR";
        public string ModeBadgeBackgroundHex => IsReadOnlyViewerMode ? "#0369A1" : "#059669";

        /// <summary>
        /// True only while LoadUserSettings runs. SaveUserSettings writes nothing while it is set,
        /// so a save requested during a load cannot store half-restored values.
        /// </summary>
        private bool _isLoadingUserSettings;

        // 다중 문서 독립 격리 탭 컬렉션 및 원심 상태 추적 지시자 스토리지
        [ObservableProperty]
        private CadOpenDocumentTabItem? _activeDocumentTab;

        /// <summary>
        /// Set only inside RegisterAndActivateTab and reset in its finally block, so it stays true
        /// while ActiveDocumentTab is being replaced.
        /// </summary>
        private bool _isSwitchingTab;

        /// <summary>
        /// Carries the point to edit at and, when there is one, the entity being edited.
        /// </summary>
        public event Action<DwgViewer.Engine.Models.CadPoint2D, DwgViewer.Engine.Models.CadRenderEntity?>? RequestStartInlineTextEdit;

        private CadOsnapMode? _oneShotOsnapOverride;
        /// <summary>
        /// Hand-written rather than generated so the canvas redraw fires only when SetProperty
        /// reports a real change. Assigning the same mode twice triggers no redraw.
        /// </summary>
        public CadOsnapMode? OneShotOsnapOverride
        {
            get => _oneShotOsnapOverride;
            set
            {
                if (SetProperty(ref _oneShotOsnapOverride, value))
                {
                    RequestCanvasRedraw?.Invoke();
                }
            }
        }

        /// <summary>
        /// LoadUserSettings clamps a restored value to the range -180 to 180 degrees.
        /// </summary>
        [ObservableProperty]
        private double _hatchAngleDeg = 45.0;

        /// <summary>
        /// Starts as null! and gets its real value in InitializeBlankDrawing, which selects the
        /// second entry of TextStyles.
        /// </summary>
        [ObservableProperty]
        private CadTextStyleOption _selectedTextStyleOption = null!;

        [ObservableProperty]
        private bool _inlineTextIsBold = false;

        [ObservableProperty]
        private bool _inlineTextIsUnderlined = false;

        [ObservableProperty]
        private double _inlineTextObliqueDeg = 0.0;

        // ── 화면 제어 요청 이벤트 ─────────────────────────────────
        public event Action? RequestCanvasRedraw;
        /// <summary>
        /// Request events that the view subscribes to. Each is raised with ?.Invoke, so a missing
        /// handler is simply skipped.
        /// </summary>
        public event Action? RequestZoomExtents;
        public event Action RequestDirectPrintDialog;
        public event Action? RequestOpenLayerManagerDialog;
        public event Action? RequestOpenDimStyleManagerDialog;
        public event Action? RequestOpenMultiSheetManagerDialog;
        public event Action? RequestOpenArrayDialog;
        /// <summary>
        /// Plain flags with no logic here. They only record whether a dialog should reopen after a
        /// point or window pick.
        /// </summary>
        public bool ReopenArrayDialogAfterCenterPick { get; set; }
        public bool ReopenPrintPreviewAfterWindowPick { get; set; }
        public bool ReopenMultiSheetDialogAfterWindowPick { get; set; }

        [ObservableProperty]
        private int _totalEntityCount = 0;

        [ObservableProperty]
        private int _selectedEntityCount = 0;

        [ObservableProperty]
        private bool _isSnapEnabled = true;

        [ObservableProperty]
        private bool _isOrthoEnabled = false;

        [ObservableProperty]
        private bool _isMonochromePreview = false;

        // 스마트 원클릭 단일-점 명령 상태 머신
        [ObservableProperty]
        private CadActiveTool _activeTool = CadActiveTool.Pointer;

        /// <summary>
        /// Step counter for multi-click tools. StepPoint1 and StepPoint2 hold the points picked so
        /// far.
        /// </summary>
        [ObservableProperty]
        private int _toolStep = 0;

        [ObservableProperty]
        private bool _isSelectingObjectsForModify = false;
        /// <summary>
        /// Null until the corresponding click of the active tool has been made.
        /// </summary>
        public CadPoint2D? StepPoint1 { get; set; }
        public CadPoint2D? StepPoint2 { get; set; }
        public CadRenderEntity? PendingTargetEntity { get; set; }

        // 정밀 입력용 각도 계산 기준선 메모리
        public CadRenderEntity? AngularFirstLineEntity { get; set; }

        // ── 다중 객체 소유권 이력 및 원 클릭 속성 즉시 반영 IsSyncingSelectionProperties 브랜치 가드 지시자 ──
        private bool _isSyncingSelectionProperties = false;

        // 스티키 툴바 속성 컨트롤 - 라인 종류 (Dashed/CenterLine/PhantomLine) & 색상(ByLayer 포함) & 굵기(ByLayer/Default 포함) 결합바인딩 반영 필드
        [ObservableProperty]
        private bool _selectedIsDashed = false;

        [ObservableProperty]
        private bool _selectedIsCenterLine = false;

        [ObservableProperty]
        private bool _selectedIsPhantomLine = false;

        // 출력창 (Plot Window Area) 모드 활성화 및 사용자 지정 윈도우 좌표 상태
        [ObservableProperty]
        private bool _usePlotWindowArea = false;

        /// <summary>
        /// Settable only from inside the class, and copied into the tab snapshot together with
        /// UsePlotWindowArea.
        /// </summary>
        public CadBoundingBox2D? CustomPlotWindowBounds { get; private set; } = null;
        
        /// <summary>
        /// Set to the chosen default layer whenever a blank drawing is built.
        /// </summary>
        private CadLayerItem? _userActiveLayer = null;

        /// <summary>
        /// True while DimensionStyles is rebuilt and SelectedDimensionStyle is assigned, and
        /// cleared right after.
        /// </summary>
        private bool _isLoadingDimensionStyles;

        /// <summary>
        /// Exposes the engine instance held in _engine.
        /// </summary>
        public DwgViewer.Engine.Services.Cad2DEngineService EngineService => _engine;

        /// <summary>
        /// Keeps only tables whose IsStb differs from IsColorDependentPlotStyle, so CTB mode lists
        /// non-STB tables and STB mode lists STB tables. The collection is cleared and refilled,
        /// not replaced. If the current selection is blank or no longer listed, it falls back to
        /// monochrome.ctb or monochrome.stb when that file is listed, then to the first listed
        /// table, then to the bare fallback name even if it is not listed. For example, selecting
        /// "a.stb" in CTB mode gives monochrome.ctb if it is present.
        /// </summary>
        public void RefreshAvailablePlotStyles()
        {
            var tables = CadPlotStyleService.GetAvailablePlotStyles()
                .Where(p => p.IsStb != IsColorDependentPlotStyle)
                .ToList();
            AvailablePlotStyles.Clear();
            foreach (var table in tables)
            {
                AvailablePlotStyles.Add(table);
            }

            if (string.IsNullOrWhiteSpace(SelectedPlotStyleFileName)
                || !AvailablePlotStyles.Any(p => string.Equals(p.FileName, SelectedPlotStyleFileName, StringComparison.OrdinalIgnoreCase)))
            {
                string fallback = IsColorDependentPlotStyle ? "monochrome.ctb" : "monochrome.stb";
                SelectedPlotStyleFileName =
                    AvailablePlotStyles.FirstOrDefault(p => string.Equals(p.FileName, fallback, StringComparison.OrdinalIgnoreCase))?.FileName
                    ?? AvailablePlotStyles.FirstOrDefault()?.FileName
                    ?? fallback;
            }
        }

        /// <summary>
        /// Creates the DwgViewer folder on every call. Directory.CreateDirectory does nothing when
        /// the folder already exists, so callers can read or write at once.
        /// </summary>
        private static string GetCadUserSettingsFilePath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DwgViewer");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "cad2d_settings.json");
        }

        /// <summary>
        /// A non-blank explicit name wins, then the file name of CurrentFilePath, then a fixed
        /// new-drawing name. For example, editor mode with CurrentFilePath ending in plan.dwg gives
        /// "[EDITOR] DwgViewer — plan.dwg".
        /// </summary>
        public void RefreshWindowTitle(string? explicitFileName = null)
        {
            string name = !string.IsNullOrWhiteSpace(explicitFileName)
                ? explicitFileName
                : (!string.IsNullOrWhiteSpace(CurrentFilePath) ? Path.GetFileName(CurrentFilePath) : "새 도면.dwg");
            WindowTitle = $"[{ModeBadgeText}] DwgViewer — {name}";
        }

        /// <summary>
        /// If the file is missing or deserializes to null, current values stay as they are. Any
        /// read or parse exception is swallowed. The finally block runs even on those early
        /// returns, clearing the load flag and refreshing plot styles so the restored style name is
        /// checked against the current CTB or STB mode.
        /// </summary>
        public void LoadUserSettings()
        {
            _isLoadingUserSettings = true;
            try
            {
                string filePath = GetCadUserSettingsFilePath();
                if (!File.Exists(filePath)) return;

                string json = File.ReadAllText(filePath);
                var settings = JsonSerializer.Deserialize<CadUserSettings>(json);
                if (settings == null) return;

                IsCoordinateVisible = settings.IsCoordinateVisible;
                IsGridEnabled = settings.IsGridEnabled;
                IsSnapEnabled = settings.IsSnapEnabled;
                IsOrthoEnabled = settings.IsOrthoEnabled;
                IsPolarEnabled = settings.IsPolarEnabled;
                IsOsnapEnabled = settings.IsOsnapEnabled;
                IsLineWeightEnabled = settings.IsLineWeightEnabled;
                IsMonochromePreview = settings.IsMonochromePreview;

                // 객체스냅 개별 스위치 복원
                OsnapEndpoint = settings.OsnapEndpoint;
                OsnapMidpoint = settings.OsnapMidpoint;
                OsnapCenter = settings.OsnapCenter;
                OsnapQuadrant = settings.OsnapQuadrant;
                OsnapIntersection = settings.OsnapIntersection;
                OsnapPerpendicular = settings.OsnapPerpendicular;
                OsnapTangent = settings.OsnapTangent;
                OsnapNode = settings.OsnapNode;

                // Restored numbers are kept in range. A text height of 0.5 becomes 0.8, an offset
                // of 0 becomes 0.1, and negative fillet or chamfer values become 0.
                DefaultTextHeightMm = Math.Clamp(settings.DefaultTextHeightMm, 0.8, 100.0);
                OffsetDistanceMm = Math.Max(0.1, settings.OffsetDistanceMm);
                FilletRadiusMm = Math.Max(0.0, settings.FilletRadiusMm);
                ChamferDistanceMm = Math.Max(0.0, settings.ChamferDistanceMm);

                // A blank stored pattern name keeps the current pattern instead of clearing it.
                if (!string.IsNullOrWhiteSpace(settings.HatchPatternName))
                    HatchPatternName = settings.HatchPatternName;
                HatchSpacingMm = Math.Clamp(settings.HatchSpacingMm, 0.3, 200.0);
                HatchAngleDeg = Math.Clamp(settings.HatchAngleDeg, -180.0, 180.0);

                // A blank stored style name is ignored. A non-blank one may still be replaced by
                // RefreshAvailablePlotStyles in the finally block if it is not listed.
                if (!string.IsNullOrWhiteSpace(settings.SelectedPlotStyleFileName))
                {
                    SelectedPlotStyleFileName = settings.SelectedPlotStyleFileName;
                }
            }
            catch { /* 설정 파일 파싱 오류 시 기본값 유지 */ }
            finally
            {
                _isLoadingUserSettings = false;
                RefreshAvailablePlotStyles();
            }
        }

        /// <summary>
        /// Returns at once while a load is in progress. Otherwise it writes a full snapshot of
        /// every persisted option, so a partial save never occurs.
        /// </summary>
        public void SaveUserSettings()
        {
            if (_isLoadingUserSettings) return;
            try
            {
                var settings = new CadUserSettings
                {
                    IsCoordinateVisible = this.IsCoordinateVisible,
                    IsGridEnabled = this.IsGridEnabled,
                    IsSnapEnabled = this.IsSnapEnabled,
                    IsOrthoEnabled = this.IsOrthoEnabled,
                    IsPolarEnabled = this.IsPolarEnabled,
                    IsOsnapEnabled = this.IsOsnapEnabled,
                    IsLineWeightEnabled = this.IsLineWeightEnabled,
                    IsMonochromePreview = this.IsMonochromePreview,

                    // 객체스냅 개별 설정 동시 저장
                    OsnapEndpoint = this.OsnapEndpoint,
                    OsnapMidpoint = this.OsnapMidpoint,
                    OsnapCenter = this.OsnapCenter,
                    OsnapQuadrant = this.OsnapQuadrant,
                    OsnapIntersection = this.OsnapIntersection,
                    OsnapPerpendicular = this.OsnapPerpendicular,
                    OsnapTangent = this.OsnapTangent,
                    OsnapNode = this.OsnapNode,

                    DefaultTextHeightMm = this.DefaultTextHeightMm,
                    OffsetDistanceMm = this.OffsetDistanceMm,
                    FilletRadiusMm = this.FilletRadiusMm,
                    ChamferDistanceMm = this.ChamferDistanceMm,
                    HatchPatternName = this.HatchPatternName,
                    HatchSpacingMm = this.HatchSpacingMm,
                    HatchAngleDeg = this.HatchAngleDeg,
                    SelectedPlotStyleFileName = this.SelectedPlotStyleFileName,
                };
                // Indented JSON overwrites the whole file. Serialization and write errors are
                // swallowed, leaving the previous file contents as they were.
                string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(GetCadUserSettingsFilePath(), json);
            }
            catch { /* 쓰기 오류 무시 */ }
        }

        [ObservableProperty]
        private bool _isBusy = false;

        /// <summary>현재 시트에서 화면에 그려야 할 레이어 이름 집합 (Visible && !Frozen).</summary>
        public HashSet<string> GetVisibleLayerSet()
        {
            // Case-insensitive, so "Walls" and "WALLS" are treated as the same layer.
            var visibleSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in _allLayers)
            {
                if (l.IsVisible && !l.IsFrozen) visibleSet.Add(l.Name);
            }
            // Only when there are no layers at all is "0" added, so entities on layer 0 still
            // draw. If layers exist but all are hidden or frozen, the set stays empty and nothing
            // is drawn.
            if (visibleSet.Count == 0 && _allLayers.Count == 0) visibleSet.Add("0");
            return visibleSet;
        }

        /// <summary>잠긴(Locked) 레이어 이름 집합.</summary>
        public HashSet<string> GetLockedLayerSet()
        {
            // Case-insensitive like the visible set. Frozen or hidden state does not matter here,
            // only IsLocked.
            var lockedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in _allLayers)
            {
                if (l.IsLocked) lockedSet.Add(l.Name);
            }
            return lockedSet;
        }

        /// <summary>
        /// 현재 도면의 전체 객체 외곽(Effective Extents/Bounds)을 고속 산출합니다.
        /// </summary>
        public CadBoundingBox2D GetEffectiveExtents()
        {
            // Calls RecomputeBounds on every entity on a visible layer, so cached bounds are
            // updated as a side effect. Each valid box adds its min and max corners, and
            // FromPoints spans them all. For example, boxes (0,0)-(10,5) and (20,-3)-(25,2) give
            // (0,-3)-(25,5).
            var visibleLayers = GetVisibleLayerSet();
            var points = new List<CadPoint2D>(Entities.Count * 2);
            for (int i = 0; i < Entities.Count; i++)
            {
                var ent = Entities[i];
                if (!visibleLayers.Contains(ent.LayerName)) continue;
                ent.RecomputeBounds();
                if (!ent.Bounds.IsValid) continue;
                points.Add(new CadPoint2D(ent.Bounds.MinX, ent.Bounds.MinY));
                points.Add(new CadPoint2D(ent.Bounds.MaxX, ent.Bounds.MaxY));
            }
            // When entities exist but none gave a valid visible box, DrawingExtents keeps its
            // previous value. Only an empty entity list resets it to the 420 by 297 sheet.
            if (points.Count >= 2)
            {
                DrawingExtents = CadBoundingBox2D.FromPoints(points);
            }
            else if (Entities.Count == 0)
            {
                DrawingExtents = new CadBoundingBox2D(0, 0, 420.0, 297.0); // A3 Drawing Extents
            }
            return DrawingExtents;
        }

        /// <summary>
        /// Without a current path only the name is shown. Otherwise it shows the name, two spaces,
        /// then the path in parentheses.
        /// </summary>
        private void UpdateHeaderSummary(string fileName)
        {
            HeaderSummaryText = string.IsNullOrWhiteSpace(CurrentFilePath) ? fileName : $"{fileName}  ({CurrentFilePath})";
        }

        private void InitializeBlankDrawing()
        {
            // 백업: 현재 열려 있는 도면 상태를 해당 탭에 덮어씌워 보존
            SaveCurrentStateToActiveTab();

            // The current drawing has already been stored in its tab above, so clearing these
            // shared collections loses nothing from that tab's snapshot.
            _allLayers.Clear();
            FilteredLayers.Clear();
            var defaultLayers = DwgViewer.Engine.Services.Cad2DEngineService.CreateCompanyStandardLayers();
            foreach (var layer in defaultLayers)
            {
                // Each layer gets its property hook before being added to both the full list and
                // the filtered list.
                AttachLayerPropertyHook(layer);
                _allLayers.Add(layer);
                FilteredLayers.Add(layer);
            }
            // Prefers the layer named "1", otherwise the first one. An empty default list would
            // leave ActiveLayer null despite the null-forgiving operator.
            ActiveLayer = _allLayers.FirstOrDefault(l => l.Name == "1") ?? _allLayers.FirstOrDefault()!;
            _userActiveLayer = ActiveLayer;

            // The guard surrounds the whole rebuild, including selecting the first style.
            _isLoadingDimensionStyles = true;
            DimensionStyles.Clear();
            DimensionStyles.Add(new CadDimensionStyleInfo
            {
                Name = "Dimension_GALLARIO",
                TextHeight = 3.5,
                ArrowSize = 3.5,
                ExtensionLineOffset = 1.0,
                ExtensionLineExtension = 1.25,
                DimLineColorR = 255, DimLineColorG = 68, DimLineColorB = 68, DimLineAci = 1,
                TextColorR = 241, TextColorG = 245, TextColorB = 249, TextAci = 7,
                TextStyleName = "Text3.5_GALLARIO",
                TextFontFile = "NanumGothic.ttf",
                TextObliqueDeg = 15.0f
            });
            DimensionStyles.Add(new CadDimensionStyleInfo
            {
                Name = "ISO-25",
                TextHeight = 3.5,
                ArrowSize = 2.5,
                ExtensionLineOffset = 0.625,
                ExtensionLineExtension = 1.25,
                DimLineColorR = 255, DimLineColorG = 68, DimLineColorB = 68, DimLineAci = 1,
                TextColorR = 241, TextColorG = 245, TextColorB = 249, TextAci = 7,
                TextStyleName = "Standard",
                TextFontFile = "isocp.shx",
                TextObliqueDeg = 0.0f
            });
            // The first style added above becomes the default selection.
            SelectedDimensionStyle = DimensionStyles[0];
            _isLoadingDimensionStyles = false;

            TextStyles.Clear();
            TextStyles.Add(new CadTextStyleOption { Name = "Standard", FontFile = "romans.shx", BigFontFile = "whgtxt.shx", WidthFactor = 1.0f });
            TextStyles.Add(new CadTextStyleOption { Name = "Text3.5_GALLARIO (나눔고딕)", FontFile = "NanumGothic.ttf", WidthFactor = 0.85f });
            TextStyles.Add(new CadTextStyleOption { Name = "ISO-CP", FontFile = "isocp.shx", BigFontFile = "whgtxt.shx", WidthFactor = 1.0f });
            TextStyles.Add(new CadTextStyleOption { Name = "맑은 고딕", FontFile = "malgun.ttf", WidthFactor = 1.0f });
            // Index 1 is the NanumGothic style, not Standard.
            SelectedTextStyleOption = TextStyles[1];

            BlockSheetRegions.Clear();
            BlockSheetRegions.Add(new CadBlockSheetRegion
            {
                Index = 1,
                BlockName = "전체 도면 (Model)",
                DrawingTitle = "빈 도면",
                Bounds = new CadBoundingBox2D(0, 0, 420.0, 297.0),
                IsSelected = true
            });

            // The mode is set before refreshing so the filter keeps colour-dependent tables and
            // the fallback name is monochrome.ctb.
            IsColorDependentPlotStyle = true;
            PlotStyleModeBadgeText = "CTB 모드";
            RefreshAvailablePlotStyles();

            // A fresh list is assigned rather than clearing the old one, so a tab snapshot that
            // shares the old list keeps its entities.
            Entities = new List<CadRenderEntity>();
            DrawingExtents = new CadBoundingBox2D(0, 0, 420.0, 297.0);
            TotalEntityCount = 0;
            SelectedEntityCount = 0;
            // Called after the counts are zeroed, so the property controls reflect an empty
            // selection.
            SyncPropertyCombosFromSelection();
            // The badge is reset too, since registering the tab below snapshots it from here.
            DwgVersionBadge = "AC1015";
            UpdateHeaderSummary("빈 도면");

            // FilePath is empty, so RegisterAndActivateTab never replaces an existing blank tab
            // with this one. The snapshot taken there overwrites these initializer values with the
            // current view-model values.
            var tab = new CadOpenDocumentTabItem
            {
                FilePath = string.Empty,
                TabTitle = "새 도면.dwg",
                PartItem = PartItem,
                DwgVersionBadge = "AC1015",
                IsColorDependentPlotStyle = true
            };
            RegisterAndActivateTab(tab);

            StatusMessage = "빈 제도 캔버스가 준비되었습니다. 상단 [파일 열기] 또는 드래그 앤 드롭으로 여러 개의 DWG/DXF 도면을 탭으로 여세요.";
            // Zooming is requested last, after the extents are reset to the 420 by 297 sheet.
            RequestZoomExtents?.Invoke();
        }

        /// <summary>
        /// If the only open tab has no path and no entities, and the incoming tab has a path, that
        /// tab is discarded. Opening a file from a fresh blank drawing therefore replaces the blank
        /// tab instead of adding a second one.
        /// </summary>
        private void RegisterAndActivateTab(CadOpenDocumentTabItem tab)
        {
            _isSwitchingTab = true;
            try
            {
                // 빈 새 도면 상태면 첫 탭 덮어씌우기
                if (OpenDocumentTabs.Count == 1 && string.IsNullOrEmpty(OpenDocumentTabs[0].FilePath) && OpenDocumentTabs[0].Entities.Count == 0 && !string.IsNullOrEmpty(tab.FilePath))
                {
                    OpenDocumentTabs.Clear();
                }

                // Exactly one tab is marked active after this method runs.
                foreach (var t in OpenDocumentTabs) t.IsActive = false;
                tab.IsActive = true;
                OpenDocumentTabs.Add(tab);
                // Assigned while _isSwitchingTab is true, so change handling can tell a tab
                // registration apart from a user switch.
                ActiveDocumentTab = tab;
                // Copies the current view-model state into the newly activated tab.
                SaveCurrentStateToActiveTab(); // 백업
            }
            finally
            {
                _isSwitchingTab = false;
            }
        }

        /// <summary>
        /// Does nothing without an active tab. The lists are copied into new List instances, so
        /// later Add or Clear calls on the live collections do not change the snapshot, but the
        /// items themselves are shared references.
        /// </summary>
        public void SaveCurrentStateToActiveTab()
        {
            var tab = ActiveDocumentTab;
            if (tab == null) return;

            tab.FilePath = CurrentFilePath;
            tab.PartItem = PartItem;
            tab.DwgVersionBadge = DwgVersionBadge;
            tab.IsColorDependentPlotStyle = IsColorDependentPlotStyle;

            tab.Layers = new List<CadLayerItem>(_allLayers);
            tab.DimensionStyles = new List<CadDimensionStyleInfo>(DimensionStyles);
            tab.TextStyles = new List<CadTextStyleOption>(TextStyles);
            tab.BlockSheetRegions = new List<CadBlockSheetRegion>(BlockSheetRegions);
            tab.Entities = new List<CadRenderEntity>(Entities);
            tab.DrawingExtents = DrawingExtents;

            // When there is no active layer the name defaults to "0", and when there is no
            // selected dimension style the name defaults to "Standard".
            tab.ActiveLayerName = ActiveLayer?.Name ?? "0";
            tab.SelectedDimStyleName = SelectedDimensionStyle?.Name ?? "Standard";

            tab.CustomPlotWindowBounds = CustomPlotWindowBounds;
            tab.UsePlotWindowArea = UsePlotWindowArea;
        }
    }
}
