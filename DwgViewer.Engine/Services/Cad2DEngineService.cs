/*
 * Reads a 2D DWG or DXF file into a flattened, render-ready CadDocumentData and keeps a per-file
 * snapshot of the loaded entities. LoadCadReadOnlyAsync reads the bytes, parses them on a worker
 * thread and hands the CadDocument to BuildCadDocumentData. That builder collects layers, flattens
 * top-level entities through FlattenEntityRecursive, picks large block inserts as title-block
 * sheet candidates, and adds dimension and text styles. ClassifyLineTypeFlags derives phantom,
 * center and dashed flags from a linetype or layer name. ApplyCompanyLayerStandard remaps entities
 * onto the fixed layer set from CreateCompanyStandardLayers, and _originalMasterReference is the
 * only state shared between calls.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using DwgViewer.Engine.Common;
using DwgViewer.Engine.Models;

namespace DwgViewer.Engine.Services;

public sealed partial class Cad2DEngineService
{
    // Clones of the entities as loaded, per drawing (full file path), keyed by SourceAcadHandle; their Bounds stay the original bounds.
    private readonly Dictionary<string, Dictionary<ulong, CadRenderEntity>> _originalMasterReference = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// [2D 도면 전용 로드] ACadSharp를 사용하여 2D DWG/DXF 도면(평면도, 단면도, 각종 부품도)을 읽습니다.
    /// </summary>
    public async Task<CadDocumentData> LoadCadReadOnlyAsync(string filePath, PartMasterItem? partMeta = null, CancellationToken cancellationToken = default)
    {
        // The whole file is read into memory before any parsing, so the parser below works on a
        // read-only MemoryStream rather than on the file itself.
        var rawBytes = await SafeFileService.ReadAllBytesReadOnlyAsync(filePath, cancellationToken);
        // The extension is lower-cased so that ".DWG" and ".Dxf" still match the cases in the
        // switch below.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        var fileName = Path.GetFileName(filePath);

        // Parsing and flattening run on the thread pool; the token only stops the work if it is
        // already cancelled before the task starts.
        return await Task.Run(() =>
        {
            using var msRead = new MemoryStream(rawBytes, writable: false);

            // Any extension other than .dwg or .dxf throws NotSupportedException inside the task,
            // which surfaces to the caller at the await.
            CadDocument doc = ext switch
            {
                ".dwg" => DwgReader.Read(msRead),
                ".dxf" => DxfReader.Read(msRead),
                _ => throw new NotSupportedException($"지원하지 않는 2D CAD 파일 형식입니다: {ext}")
            };

            var data = BuildCadDocumentData(doc, filePath, fileName, partMeta);
            // Entities with handle 0 are left out of the snapshot, and when two entities share a
            // handle the later one overwrites the earlier.
            var originalRefs = new Dictionary<ulong, CadRenderEntity>();
            foreach (var ent in data.Entities)
            {
                // The snapshot holds Clone() results, not the objects returned in data.Entities,
                // so later edits to the returned entities do not reach it.
                if (ent.SourceAcadHandle != 0) originalRefs[ent.SourceAcadHandle] = ent.Clone();
            }
            // The key is the full path in a case-insensitive dictionary, so relative and absolute
            // spellings of one file share an entry, and reloading a file replaces its earlier
            // snapshot.
            _originalMasterReference[Path.GetFullPath(filePath)] = originalRefs;
            return data;
        }, cancellationToken);
    }

    /// <summary>
    /// [서브 모듈] CadDocument 객체를 분석하여 2D 레이어, 도면역 블록 영역을 자동 탐지하는 공통 빌더 모듈입니다.
    /// </summary>
    private static CadDocumentData BuildCadDocumentData(CadDocument doc, string filePath, string fileName, PartMasterItem? partMeta = null)
    {
        // Layer names compare case-insensitively, so if two layers differ only in case, the later
        // one in doc.Layers replaces the earlier.
        var layerMap = new Dictionary<string, CadLayerItem>(StringComparer.OrdinalIgnoreCase);

        // 1. 레이어 정보 수집
        foreach (var layer in doc.Layers)
        {
            var (r, g, b) = ResolveDisplayColor(layer.Color);
            // ACI indices outside 1..255, such as 0 or 256, fall back to 7.
            var aci = (layer.Color.Index >= 1 && layer.Color.Index <= 255) ? layer.Color.Index : (short)7;
            var lw = ResolveLineWeightMm(layer.LineWeight, fallback: 0.25f);
            var lt = layer.LineType?.Name ?? "Continuous";
            // The flags come from the linetype name first and from the layer name only when the
            // linetype gives no hint.
            ClassifyLineTypeFlags(lt, layer.Name, out var isPhantom, out var isCenter, out var isDashed);

            var layerItem = new CadLayerItem
            {
                Name = layer.Name,
                IsVisible = layer.IsOn && !layer.Flags.HasFlag(LayerFlags.Frozen),
                IsFrozen = layer.Flags.HasFlag(LayerFlags.Frozen),
                IsLocked = layer.Flags.HasFlag(LayerFlags.Locked),
                ColorR = r,
                ColorG = g,
                ColorB = b,
                AciColorIndex = aci,
                LineWeightMm = lw,
                LineTypeName = lt,
                IsPhantomLine = isPhantom,
                IsCenterLine = isCenter,
                IsDashed = isDashed
            };
            // The search index is rebuilt after every property is set, so it reflects the final
            // values.
            layerItem.RebuildSearchIndex();
            layerMap[layer.Name] = layerItem;
        }

        // Layer "0" always exists in the result; the fallback uses the same green colour, ACI 3
        // and 0.50 mm as layer "0" in CreateCompanyStandardLayers.
        if (!layerMap.ContainsKey("0"))
        {
            var fallback = new CadLayerItem { Name = "0", ColorR = 0, ColorG = 255, ColorB = 0, AciColorIndex = 3, LineWeightMm = 0.50f, LineTypeName = "Continuous" };
            fallback.RebuildSearchIndex();
            layerMap["0"] = fallback;
        }

        // 2. 객체 순회 및 도면역 블록 영역(Title Block) 좌표 계산 수집
        IEnumerable<Entity> entitiesToTraverse = doc.Entities;
        // When model space is empty, the block record with "Paper_Space" in its name and the most
        // entities is used instead. On a tie, the first in order wins. If there is no such record,
        // the loop below has nothing to visit.
        if (!entitiesToTraverse.Any())
        {
            var paperSpace = doc.BlockRecords
                .Where(br => br.Name.Contains("Paper_Space", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(br => br.Entities.Count())
                .FirstOrDefault();

            if (paperSpace != null)
            {
                entitiesToTraverse = paperSpace.Entities;
            }
        }

        var renderEntities = new List<CadRenderEntity>(2048);
        var candidateSheets = new List<CadBlockSheetRegion>();

        foreach (var entity in entitiesToTraverse)
        {
            // startIdx marks where this top-level entity's flattened output begins, so every
            // render entity from startIdx onward came from this one entity.
            int startIdx = renderEntities.Count;
            // Each top-level entity starts from the identity transform at depth 0, with no parent
            // context.
            FlattenEntityRecursive(entity, BlockTransform2D.Identity, null, null, null, layerMap, partMeta, renderEntities, 0);

            // Only block inserts that produced at least one render entity can become title-block
            // sheet candidates.
            if (entity is Insert insert && renderEntities.Count > startIdx)
            {
                // Each valid bound adds its two opposite corners, so the capacity is twice the
                // number of flattened entities.
                var points = new List<CadPoint2D>((renderEntities.Count - startIdx) * 2);
                for (int i = startIdx; i < renderEntities.Count; i++)
                {
                    var ent = renderEntities[i];
                    if (ent.Bounds.IsValid)
                    {
                        points.Add(new CadPoint2D(ent.Bounds.MinX, ent.Bounds.MinY));
                        points.Add(new CadPoint2D(ent.Bounds.MaxX, ent.Bounds.MaxY));
                    }
                }

                if (points.Count >= 2)
                {
                    var bounds = CadBoundingBox2D.FromPoints(points);
                    // Only regions at least 100 by 70 drawing units count as sheets; for example,
                    // a 297 by 210 border qualifies, but a 50 by 20 symbol block does not.
                    if (bounds.Width >= 100 && bounds.Height >= 70)
                    {
                        string foundPartNo = string.Empty;
                        string foundCadTitle = string.Empty;
                        string foundBlockName = string.Empty;

                        if (insert.Attributes != null)
                        {
                            foreach (var attr in insert.Attributes)
                            {
                                // Tags are trimmed and upper-cased before classification, and
                                // attributes whose cleaned value is blank are skipped.
                                var tag = (attr.Tag ?? string.Empty).Trim().ToUpperInvariant();
                                var val = CleanAutoCadText(attr.Value).Trim();
                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    ClassifyTitleBlockTagValue(tag, val, ref foundPartNo, ref foundCadTitle, ref foundBlockName);
                                }
                            }
                        }

                        // When the attributes give no title, the block-name attribute value, if
                        // any, is used as the drawing title.
                        if (string.IsNullOrWhiteSpace(foundCadTitle) && !string.IsNullOrWhiteSpace(foundBlockName))
                        {
                            foundCadTitle = foundBlockName;
                        }

                        // EntityCount is the number of render entities this insert flattened into;
                        // BlockName becomes "DrawingBorder" when the insert has no block.
                        candidateSheets.Add(new CadBlockSheetRegion
                        {
                            BlockName = insert.Block?.Name ?? "DrawingBorder",
                            PartNo = foundPartNo,
                            DrawingTitle = foundCadTitle,
                            Bounds = bounds,
                            EntityCount = renderEntities.Count - startIdx
                        });
                    }
                }
            }
        }

        // Counts are added only to layers in the map; entities on an unknown layer name are not
        // counted anywhere.
        foreach (var ent in renderEntities)
        {
            if (layerMap.TryGetValue(ent.LayerName, out var layer))
            {
                layer.EntityCount++;
            }
        }

        // The drawing extents span the corners of every entity with valid bounds, not only those
        // inside sheet candidates.
        var allGeoPoints = new List<CadPoint2D>(renderEntities.Count * 2);
        foreach (var ent in renderEntities)
        {
            if (ent.Bounds.IsValid)
            {
                allGeoPoints.Add(new CadPoint2D(ent.Bounds.MinX, ent.Bounds.MinY));
                allGeoPoints.Add(new CadPoint2D(ent.Bounds.MaxX, ent.Bounds.MaxY));
            }
        }

        // When fewer than two corner points exist, for example when no entity has valid bounds,
        // the extents default to a 420 by 297 box at the origin.
        var drawingExtents = allGeoPoints.Count >= 2 ? CadBoundingBox2D.FromPoints(allGeoPoints) : new CadBoundingBox2D(0, 0, 420, 297);

        // 도면역 후보 영역 필터링 및 정렬
        var cleanedSheets = FilterAndSortSheetRegions(candidateSheets, renderEntities, drawingExtents, fileName);

        var dimStyles = BuildDimensionStylesList(doc);
        var textStyles = BuildTextStylesList(doc);
        // The plot-style flag is read by reflection and defaults to colour-dependent; see
        // ResolveIsColorDependentPlotStyle.
        bool isColorDependentPlotStyle = ResolveIsColorDependentPlotStyle(doc);

        // The version text falls back to "AC1015" when the header is null and always ends in "
        // (Read-Only)". The layers are sorted by name, ignoring case.
        return new CadDocumentData
        {
            FileName = fileName,
            FilePath = filePath,
            DwgVersionText = (doc.Header?.Version.ToString() ?? "AC1015") + " (Read-Only)",
            IsColorDependentPlotStyle = isColorDependentPlotStyle,
            Layers = layerMap.Values.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            DimensionStyles = dimStyles,
            TextStyles = textStyles,
            BlockSheetRegions = cleanedSheets,
            Entities = renderEntities,
            Extents = drawingExtents
        };
    }

    /// <summary>
    /// Sets at most one of the three flags. Matching on the linetype name comes first, with phantom
    /// keywords taking priority over center, and center over dashed. A Continuous linetype always
    /// yields all false. For any other linetype without a keyword, the layer name decides, with the
    /// same priority; for example, a "ByLayer" linetype on layer "중심선" yields isCenter.
    /// </summary>
    public static void ClassifyLineTypeFlags(string? lineTypeName, string layerName, out bool isPhantom, out bool isCenter, out bool isDashed)
    {
        var lt = (lineTypeName ?? string.Empty).Trim();
        var layer = (layerName ?? string.Empty).Trim();

        bool isContinuous = lt.Equals("Continuous", StringComparison.OrdinalIgnoreCase);
        // Continuous on the blank, "0", "1", "8" or "Defpoints" layers returns all false at once,
        // without any keyword checks.
        if (isContinuous)
        {
            if (string.IsNullOrEmpty(layer) ||
                layer.Equals("0", StringComparison.OrdinalIgnoreCase) ||
                layer.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                layer.Equals("8", StringComparison.OrdinalIgnoreCase) ||
                layer.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
            {
                isPhantom = false; isCenter = false; isDashed = false;
                return;
            }
        }

        bool ptRaw = lt.Contains("PHANTOM", StringComparison.OrdinalIgnoreCase) || lt.Contains("DIVIDE", StringComparison.OrdinalIgnoreCase) || lt.Contains("ISO05", StringComparison.OrdinalIgnoreCase) || lt.Contains("2점", StringComparison.OrdinalIgnoreCase);
        // Because center is tested before dashed, "DASHDOT" classifies as center even though it
        // also contains "DASH" and "DOT".
        bool ctRaw = !ptRaw && (lt.Contains("CENTER", StringComparison.OrdinalIgnoreCase) || lt.Contains("CHAIN", StringComparison.OrdinalIgnoreCase) || lt.Contains("DASHDOT", StringComparison.OrdinalIgnoreCase) || lt.Contains("ISO04", StringComparison.OrdinalIgnoreCase) || lt.Contains("1점", StringComparison.OrdinalIgnoreCase) || lt.Contains("중심", StringComparison.OrdinalIgnoreCase));
        // Any remaining name containing "DASH" or "DOT" counts as dashed, for example "DASHED2" or
        // "DOT2".
        bool dsRaw = !ptRaw && !ctRaw && (lt.Contains("HIDDEN", StringComparison.OrdinalIgnoreCase) || lt.Contains("DASH", StringComparison.OrdinalIgnoreCase) || lt.Contains("DOT", StringComparison.OrdinalIgnoreCase) || lt.Contains("ISO02", StringComparison.OrdinalIgnoreCase) || lt.Contains("은선", StringComparison.OrdinalIgnoreCase) || lt.Contains("점선", StringComparison.OrdinalIgnoreCase));

        if (ptRaw || ctRaw || dsRaw)
        {
            isPhantom = ptRaw;
            isCenter = ctRaw;
            isDashed = dsRaw;
            return;
        }

        // A Continuous linetype with no keyword ends here, so layer-name hints are consulted only
        // for non-Continuous linetype names.
        if (isContinuous)
        {
            isPhantom = false; isCenter = false; isDashed = false;
            return;
        }

        // The layer-name fallback uses the same phantom, then center, then dashed priority as the
        // linetype test.
        isPhantom = layer.Contains("PHANTOM", StringComparison.OrdinalIgnoreCase) || layer.Contains("가상", StringComparison.OrdinalIgnoreCase);
        isCenter = !isPhantom && (layer.Contains("중심", StringComparison.OrdinalIgnoreCase) || layer.Contains("CENTER", StringComparison.OrdinalIgnoreCase));
        isDashed = !isPhantom && !isCenter && (layer.Contains("은선", StringComparison.OrdinalIgnoreCase) || layer.Contains("점선", StringComparison.OrdinalIgnoreCase) || layer.Contains("HIDDEN", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns a new list of ten layers on each call: "0" to "8" and "Defpoints". Each layer's
    /// flags match its linetype, so callers can change visibility and counts without affecting
    /// other calls.
    /// </summary>
    public static List<CadLayerItem> CreateCompanyStandardLayers()
    {
        var standardLayers = new List<CadLayerItem>
        {
            new CadLayerItem { Name = "0", ColorR = 0, ColorG = 255, ColorB = 0, AciColorIndex = 3, LineTypeName = "Continuous", LineWeightMm = 0.50f },
            new CadLayerItem { Name = "1", ColorR = 255, ColorG = 0, ColorB = 0, AciColorIndex = 1, LineTypeName = "Continuous", LineWeightMm = 0.25f },
            new CadLayerItem { Name = "2", ColorR = 255, ColorG = 255, ColorB = 0, AciColorIndex = 2, LineTypeName = "DASHED2", LineWeightMm = 0.35f, IsDashed = true },
            new CadLayerItem { Name = "3", ColorR = 0, ColorG = 255, ColorB = 255, AciColorIndex = 4, LineTypeName = "CENTER2", LineWeightMm = 0.25f, IsCenterLine = true },
            new CadLayerItem { Name = "4", ColorR = 241, ColorG = 245, ColorB = 249, AciColorIndex = 7, LineTypeName = "PHANTOM2", LineWeightMm = 0.25f, IsPhantomLine = true },
            new CadLayerItem { Name = "5", ColorR = 241, ColorG = 245, ColorB = 249, AciColorIndex = 7, LineTypeName = "PHANTOM2", LineWeightMm = 0.25f, IsPhantomLine = true },
            new CadLayerItem { Name = "6", ColorR = 255, ColorG = 0, ColorB = 255, AciColorIndex = 6, LineTypeName = "PHANTOM2", LineWeightMm = 0.35f, IsPhantomLine = true },
            new CadLayerItem { Name = "7", ColorR = 59, ColorG = 130, ColorB = 246, AciColorIndex = 5, LineTypeName = "PHANTOM2", LineWeightMm = 0.35f, IsPhantomLine = true },
            new CadLayerItem { Name = "8", ColorR = 0, ColorG = 255, ColorB = 0, AciColorIndex = 3, LineTypeName = "Continuous", LineWeightMm = 0.35f },
            new CadLayerItem { Name = "Defpoints", ColorR = 241, ColorG = 245, ColorB = 249, AciColorIndex = 7, LineTypeName = "Continuous", LineWeightMm = 0.25f }
        };

        foreach (var l in standardLayers)
        {
            // The search index is rebuilt because the layers were built with object initializers.
            l.RebuildSearchIndex();
        }
        return standardLayers;
    }

    /// <summary>
    /// Moves every entity in place onto the standard layers and returns only those layers;
    /// non-standard layers are not in the result. An entity whose layer name matches a standard
    /// name is applied to that layer. Any other entity goes to "4", "3", "2" or "1" depending on
    /// its own or its original layer's phantom, center or dashed flag.
    /// </summary>
    public static List<CadLayerItem> ApplyCompanyLayerStandard(IEnumerable<CadLayerItem> currentLayers, List<CadRenderEntity> entities)
    {
        var rawLayerMap = new Dictionary<string, CadLayerItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in currentLayers)
        {
            // Blank layer names are skipped, and a later layer with the same case-insensitive name
            // overwrites an earlier one.
            if (!string.IsNullOrWhiteSpace(l.Name)) rawLayerMap[l.Name] = l;
        }

        var standardLayers = CreateCompanyStandardLayers();
        var stdLookup = new Dictionary<string, CadLayerItem>(StringComparer.OrdinalIgnoreCase);

        // This local function reads stdLookup, which is filled by the loop below before the first
        // call, so that loop must run before any entity is standardized.
        void StandardizeSingleEntity(CadRenderEntity ent)
        {
            // A block insert with children keeps a layer of the same standard name, or else goes
            // to "0". Its colour is replaced only when it is ByLayer. The insert itself is counted
            // before its children are standardized recursively.
            if (ent.Kind == CadEntityKind.BlockInsert && ent.SubEntities.Count > 0)
            {
                string insertLayer = ent.LayerName?.Trim() ?? "0";
                CadLayerItem insertStdLayer = stdLookup.TryGetValue(insertLayer, out var insAnyVal) ? insAnyVal : stdLookup["0"];

                ent.LayerName = insertStdLayer.Name;
                if (ent.IsColorByLayer)
                {
                    ent.ColorR = insertStdLayer.ColorR;
                    ent.ColorG = insertStdLayer.ColorG;
                    ent.ColorB = insertStdLayer.ColorB;
                    ent.AciColorIndex = insertStdLayer.AciColorIndex;
                }
                insertStdLayer.EntityCount++;

                foreach (var sub in ent.SubEntities)
                {
                    StandardizeSingleEntity(sub);
                }
                return;
            }

            // Non-insert entities and inserts without children first try an exact,
            // case-insensitive standard layer name match.
            string rawName = ent.LayerName?.Trim() ?? "0";
            if (stdLookup.TryGetValue(rawName, out var matchedStd))
            {
                ApplyLayerToEntity(ent, matchedStd);
                matchedStd.EntityCount++;
                return;
            }

            // Otherwise the flags decide: phantom goes to "4", center to "3", dashed to "2", and
            // everything else to "1". For example, an entity on layer "HIDDEN" whose original
            // layer is dashed ends up on "2".
            rawLayerMap.TryGetValue(rawName, out var rawLayer);
            bool isPT = ent.IsPhantomLine || (rawLayer?.IsPhantomLine ?? false);
            bool isCT = !isPT && (ent.IsCenterLine || (rawLayer?.IsCenterLine ?? false));
            bool isDS = !isPT && !isCT && (ent.IsDashed || (rawLayer?.IsDashed ?? false));

            string fallback = isPT ? "4" : isCT ? "3" : isDS ? "2" : "1";
            var stdTarget = stdLookup[fallback];
            ApplyLayerToEntity(ent, stdTarget);
            stdTarget.EntityCount++;
        }

        // Visibility, freeze and lock state carry over from an original layer of the same name.
        // The counts start from freshly created layers, so they reflect only this call.
        foreach (var std in standardLayers)
        {
            if (rawLayerMap.TryGetValue(std.Name, out var rawMatched))
            {
                std.IsVisible = rawMatched.IsVisible;
                std.IsFrozen = rawMatched.IsFrozen;
                std.IsLocked = rawMatched.IsLocked;
            }
            stdLookup[std.Name] = std;
        }

        foreach (var ent in entities)
        {
            StandardizeSingleEntity(ent);
        }

        return standardLayers;
    }

    /// <summary>
    /// Converts the document's dimension styles, skipping blank and repeated names. It then adds
    /// "Dimension_GALLARIO" and "ISO-25" only when the document has no style of that name.
    /// </summary>
    private static List<CadDimensionStyleInfo> BuildDimensionStylesList(CadDocument doc)
    {
        var list = new List<CadDimensionStyleInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (doc.DimensionStyles != null)
        {
            foreach (var ds in doc.DimensionStyles)
            {
                if (string.IsNullOrWhiteSpace(ds.Name) || !seen.Add(ds.Name)) continue;

                // ByLayer and ByBlock dimension-line colours have no colour of their own here, so
                // they get the fixed 255,68,68; the text colour below uses 241,245,249 in the same
                // case.
                var (dimR, dimG, dimB) = (ds.DimensionLineColor.IsByLayer || ds.DimensionLineColor.IsByBlock)
                    ? ((byte)255, (byte)68, (byte)68)
                    : ResolveDisplayColor(ds.DimensionLineColor);

                // ACI indices outside 1..255 fall back to 1 for dimension lines and to 7 for text
                // below.
                var dimAci = (ds.DimensionLineColor.Index >= 1 && ds.DimensionLineColor.Index <= 255) ? ds.DimensionLineColor.Index : (short)1;

                var (textR, textG, textB) = (ds.TextColor.IsByLayer || ds.TextColor.IsByBlock)
                    ? ((byte)241, (byte)245, (byte)249)
                    : ResolveDisplayColor(ds.TextColor);

                var textAci = (ds.TextColor.Index >= 1 && ds.TextColor.Index <= 255) ? ds.TextColor.Index : (short)7;

                var (font, oblique, isBold) = ResolveTextStyleFontAndFlags(ds.Style);
                // A width factor of 0.05 or less, or a missing style, becomes 1.0, and the result
                // is then clamped to 0.25..3.0; for example, 5.0 becomes 3.0.
                double widthFactor = ds.Style?.Width > 0.05 ? ds.Style.Width : 1.0;

                var fontName = !string.IsNullOrWhiteSpace(font) ? font : "isocp.shx";

                // Non-positive sizes fall back to the defaults shown. The linear scale uses its
                // absolute value, so -2 becomes 2, and values near zero become 1.0.
                list.Add(new CadDimensionStyleInfo
                {
                    Name = ds.Name,
                    TextHeight = ds.TextHeight > 0.1 ? ds.TextHeight : 3.5,
                    ArrowSize = ds.ArrowSize > 0.1 ? ds.ArrowSize : 2.5,
                    ExtensionLineOffset = ds.ExtensionLineOffset >= 0 ? ds.ExtensionLineOffset : 0.625,
                    ExtensionLineExtension = ds.ExtensionLineExtension >= 0 ? ds.ExtensionLineExtension : 1.25,
                    ScaleFactor = ds.ScaleFactor > 0.0001 ? ds.ScaleFactor : 1.0,
                    LinearScaleFactor = Math.Abs(ds.LinearScaleFactor) > 0.0001 ? Math.Abs(ds.LinearScaleFactor) : 1.0,
                    DecimalPlaces = ds.DecimalPlaces >= 0 ? ds.DecimalPlaces : (short)2,
                    DimLineColorR = dimR,
                    DimLineColorG = dimG,
                    DimLineColorB = dimB,
                    DimLineAci = dimAci,
                    TextColorR = textR,
                    TextColorG = textG,
                    TextColorB = textB,
                    TextAci = textAci,
                    TextStyleName = ds.Style?.Name ?? "Standard",
                    TextFontFile = fontName,
                    TextBigFontFile = ds.Style?.BigFontFilename ?? string.Empty,
                    TextWidthFactor = (float)Math.Clamp(widthFactor, 0.25, 3.0),
                    TextObliqueDeg = (float)Math.Clamp(oblique, -45.0, 45.0),
                    TextIsBold = isBold
                });
            }
        }

        // seen.Add both tests for and records the name, so each preset is added at most once, and
        // never when the document already has that name.
        if (seen.Add("Dimension_GALLARIO"))
        {
            list.Add(new CadDimensionStyleInfo
            {
                Name = "Dimension_GALLARIO",
                TextHeight = 3.5,
                ArrowSize = 3.5,
                ExtensionLineOffset = 1.0,
                ExtensionLineExtension = 1.25,
                ScaleFactor = 1.0,
                LinearScaleFactor = 1.0,
                DecimalPlaces = 2,
                DimLineColorR = 255,
                DimLineColorG = 68,
                DimLineColorB = 68,
                DimLineAci = 1,
                TextColorR = 241,
                TextColorG = 245,
                TextColorB = 249,
                TextAci = 7,
                TextStyleName = "Text3.5_GALLARIO",
                TextFontFile = "NanumGothic.ttf",
                TextWidthFactor = 0.8f,
                TextObliqueDeg = 15.0f
            });
        }

        if (seen.Add("ISO-25"))
        {
            list.Add(new CadDimensionStyleInfo
            {
                Name = "ISO-25",
                TextHeight = 3.5,
                ArrowSize = 2.5,
                ExtensionLineOffset = 0.625,
                ExtensionLineExtension = 1.25,
                ScaleFactor = 1.0,
                LinearScaleFactor = 1.0,
                DecimalPlaces = 2,
                DimLineColorR = 255,
                DimLineColorG = 68,
                DimLineColorB = 68,
                DimLineAci = 1,
                TextColorR = 241,
                TextColorG = 245,
                TextColorB = 249,
                TextAci = 7,
                TextStyleName = "Standard",
                TextFontFile = "isocp.shx",
                TextWidthFactor = 1.0f,
                TextObliqueDeg = 0.0f
            });
        }

        return list;
    }

    /// <summary>
    /// Looks up a "PlotStyleMode" property on the header by reflection. It returns false only when
    /// the value's text contains "Named" or equals "0". A missing header, property or value, or any
    /// exception, gives true.
    /// </summary>
    private static bool ResolveIsColorDependentPlotStyle(CadDocument doc)
    {
        try
        {
            if (doc.Header != null)
            {
                var modeProp = doc.Header.GetType().GetProperty("PlotStyleMode");
                if (modeProp != null)
                {
                    var modeValue = modeProp.GetValue(doc.Header);
                    if (modeValue != null)
                    {
                        var s = modeValue.ToString() ?? string.Empty;
                        if (s.Contains("Named", StringComparison.OrdinalIgnoreCase) || s == "0")
                        {
                            return false;
                        }
                    }
                }
            }
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Lists the document's text styles first, skipping blank and repeated names, then adds the
    /// built-in presets below only under names not yet used.
    /// </summary>
    private static List<CadTextStyleOption> BuildTextStylesList(CadDocument doc)
    {
        var list = new List<CadTextStyleOption>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The preset helper records each name in seen, so a preset never duplicates a document
        // style or an earlier preset.
        void EnsurePreset(string name, string font, string bigFont, float wf, float obq, bool bold)
        {
            if (seen.Add(name))
            {
                list.Add(new CadTextStyleOption { Name = name, FontFile = font, BigFontFile = bigFont, WidthFactor = wf, ObliqueDeg = obq, IsBold = bold });
            }
        }

        if (doc.TextStyles != null)
        {
            foreach (var style in doc.TextStyles)
            {
                if (string.IsNullOrWhiteSpace(style.Name) || !seen.Add(style.Name)) continue;

                var (font, oblique, isBold) = ResolveTextStyleFontAndFlags(style);
                double wf = style.Width > 0.05 ? style.Width : 1.0;
                // A height of 0.05 or less becomes 0, which FixedHeight carries as no fixed
                // height.
                double h = style.Height > 0.05 ? style.Height : 0.0;

                list.Add(new CadTextStyleOption
                {
                    Name = style.Name,
                    FontFile = !string.IsNullOrWhiteSpace(font) ? font : "romans.shx",
                    BigFontFile = style.BigFontFilename ?? string.Empty,
                    WidthFactor = (float)Math.Clamp(wf, 0.25, 3.0),
                    ObliqueDeg = (float)Math.Clamp(oblique, -45.0, 45.0),
                    IsBold = isBold,
                    FixedHeight = h
                });
            }
        }

        // The presets are added in this order, after all document styles, so the document's own
        // definitions win when names collide.
        EnsurePreset("Standard", "romans.shx", "whgtxt.shx", 1.0f, 0.0f, false);
        EnsurePreset("Text3.5_GALLARIO (나눔고딕)", "NanumGothic.ttf", "", 0.85f, 0.0f, false);
        EnsurePreset("ISO-CP (isocp.shx)", "isocp.shx", "whgtxt.shx", 1.0f, 0.0f, false);
        EnsurePreset("Simplex (simplex.shx)", "simplex.shx", "whgtxt.shx", 1.0f, 0.0f, false);
        EnsurePreset("맑은 고딕", "malgun.ttf", "", 1.0f, 0.0f, false);
        EnsurePreset("굴림체", "gulim.ttc", "", 1.0f, 0.0f, false);

        return list;
    }
}
