/*
 * Finds drawing sheet regions in a flat list of 2D CAD entities, works out which entities belong
 * to each sheet, reads part numbers and titles from block attribute texts, and rasterizes a region
 * for preview or plotting. RefreshSheetRegionsFromLiveEntities either builds the regions from
 * scratch through FilterAndSortSheetRegions when the given list is empty, or recounts and relabels
 * the regions already in it. Both paths decide membership with IsEntityBelongingToSheet, which
 * falls back to IsEntityBoundsBelongingToSheet. Title metadata passes through
 * ClassifyTitleBlockTagValue, which fills three ref slots on a first-come basis.
 * RenderSheetPreviewPngBytes wraps RenderPlotBitmap with a fixed page size and PNG encoding.
 */
using System.Text.RegularExpressions;
using DwgViewer.Engine.Models;
using SkiaSharp;

namespace DwgViewer.Engine.Services;

public sealed partial class Cad2DEngineService
{
    /// <summary>
    /// Mutates and returns the passed region objects: it drops regions nested inside larger ones,
    /// falls back to closed border polylines, sorts into reading order, then assigns 1-based
    /// indices, entity counts, selection and part-list titles.
    /// </summary>
    private static List<CadBlockSheetRegion> FilterAndSortSheetRegions(List<CadBlockSheetRegion> rawBlockRegions, List<CadRenderEntity> allEntities, CadBoundingBox2D fullExtents, string fileName)
    {
        var filteredRegions = new List<CadBlockSheetRegion>();
        for (int i = 0; i < rawBlockRegions.Count; i++)
        {
            var region = rawBlockRegions[i];
            // A region is dropped when some other region is more than 15% larger in area and
            // contains both its min and max corners within 5 units. A 420x297 region inside an
            // 841x594 one is dropped, but two identical duplicates are both kept, because neither
            // area exceeds the other by 15%.
            bool isContainedInLarger = false;
            for (int j = 0; j < rawBlockRegions.Count; j++)
            {
                if (i == j) continue;
                var otherRegion = rawBlockRegions[j];
                
                double area1 = region.Bounds.Width * region.Bounds.Height;
                double area2 = otherRegion.Bounds.Width * otherRegion.Bounds.Height;
                
                if (area2 > area1 * 1.15)
                {
                    if (otherRegion.Bounds.Contains(new CadPoint2D(region.Bounds.MinX, region.Bounds.MinY), 5.0) &&
                        otherRegion.Bounds.Contains(new CadPoint2D(region.Bounds.MaxX, region.Bounds.MaxY), 5.0))
                    {
                        isContainedInLarger = true;
                        break;
                    }
                }
            }
            if (!isContainedInLarger)
            {
                filteredRegions.Add(region);
            }
        }
        
        // Runs when there were no raw regions or every one was nested. Candidates must be closed
        // polylines with 4 to 8 vertices, at least 180 by 130, and a long-to-short side ratio of
        // 1.25 to 1.6. A 420x297 frame gives 1.414 and passes, while a 200x200 square gives 1.0
        // and is rejected. These fallback regions are not de-nested.
        if (filteredRegions.Count == 0)
        {
            foreach (var ent in allEntities)
            {
                if (ent.Kind == CadEntityKind.Polyline && ent.IsClosed)
                {
                    int cnt = ent.Vertices.Count;
                    if (cnt >= 4 && cnt <= 8)
                    {
                        var b = ent.Bounds;
                        if (b.Width >= 180.0 && b.Height >= 130.0)
                        {
                            // The Math.Max(1.0, ...) keeps a zero-height or zero-width box from
                            // dividing by zero.
                            double ar = Math.Max(b.Width, b.Height) / Math.Max(1.0, Math.Min(b.Width, b.Height));
                            if (ar >= 1.25 && ar <= 1.6)
                            {
                                filteredRegions.Add(new CadBlockSheetRegion
                                {
                                    BlockName = "Border_" + ent.LayerName,
                                    Bounds = b
                                });
                            }
                        }
                    }
                }
            }
        }
        
        // Groups sheets into rows by centre Y divided by 80 and rounded, with the highest row
        // first and left to right within a row. Centres at Y=310 and Y=290 give 3.875 and 3.625,
        // which both round to 4, so the two share a row and are ordered by MinX.
        var sortedRegions = filteredRegions.OrderByDescending(r => Math.Round(r.Bounds.Center.Y / 80.0)).ThenBy(r => r.Bounds.MinX).ToList();
        
        // With no region at all, the whole drawing extent becomes one selected sheet titled with
        // the file name without extension, and it counts every entity.
        if (sortedRegions.Count == 0)
        {
            sortedRegions.Add(new CadBlockSheetRegion
            {
                Index = 1,
                BlockName = "전체 도면 (Model)",
                DrawingTitle = Path.GetFileNameWithoutExtension(fileName),
                Bounds = fullExtents,
                EntityCount = allEntities.Count,
                IsSelected = true
            });
        }
        else
        {
            // Every region scans every entity, so the cost grows with regions times entities. An
            // entity near a shared border can be counted in two sheets.
            for (int i = 0; i < sortedRegions.Count; i++)
            {
                var reg = sortedRegions[i];
                reg.Index = i + 1;
                
                int belongingCount = 0;
                var pListTexts = new List<string>();
                foreach (var ent in allEntities)
                {
                    if (IsEntityBelongingToSheet(ent, reg.Bounds))
                    {
                        belongingCount++;
                        
                        if (ent.Kind == CadEntityKind.BlockInsert && 
                            ent.BlockName.StartsWith("PART LIST", StringComparison.OrdinalIgnoreCase))
                        {
                            // The description comes from the first text sub-entity tagged exactly
                            // "02" or with a tag containing "DESC". It becomes the title only when
                            // the sheet holds exactly one such part list. With zero or several,
                            // DrawingTitle keeps whatever the region already had.
                            var partListSub = ent.SubEntities.FirstOrDefault(s => s.Kind == CadEntityKind.Text && (string.Equals(s.AttributeTag, "02", StringComparison.OrdinalIgnoreCase) || s.AttributeTag.Contains("DESC", StringComparison.OrdinalIgnoreCase)));
                            if (partListSub != null && !string.IsNullOrWhiteSpace(partListSub.TextValue))
                            {
                                pListTexts.Add(partListSub.TextValue.Trim());
                            }
                        }
                    }
                }
                
                if (pListTexts.Count == 1 && !string.IsNullOrWhiteSpace(pListTexts[0]))
                {
                    reg.DrawingTitle = pListTexts[0];
                }
                
                reg.EntityCount = belongingCount;
                reg.IsSelected = true;
            }
        }
        return sortedRegions;
    }

    /// <summary>
    /// Pure box test used for non-dimension fallbacks. It rejects anything over 105% of the sheet
    /// in either direction, accepts boxes fully inside with 0.5 slack, and otherwise accepts only
    /// if the centre lies within 0.2 of the sheet. A 10x10 box straddling an edge with its centre
    /// inside counts.
    /// </summary>
    public static bool IsEntityBoundsBelongingToSheet(CadBoundingBox2D entBounds, CadBoundingBox2D sheetBounds)
    {
        if (!entBounds.IsValid) return false;
        
        // 엔티티 크기가 시트 자체 크기의 105%를 초과할 경우 자신의 시트에 속한 요소가 아님 (도각 이탈 방지)
        if (entBounds.Width > sheetBounds.Width * 1.05 || entBounds.Height > sheetBounds.Height * 1.05) 
            return false;
            
        // 도각 경계의 0.5mm 외곽 허용범위 포함 또는 완벽 수용
        if (entBounds.MinX >= sheetBounds.MinX - 0.5 && entBounds.MaxX <= sheetBounds.MaxX + 0.5 && 
            entBounds.MinY >= sheetBounds.MinY - 0.5 && entBounds.MaxY <= sheetBounds.MaxY + 0.5) 
            return true;
            
        // 중심점만 도각 안에 있는 경우 허용
        var center = entBounds.Center;
        if (sheetBounds.Contains(center, 0.2)) 
            return true;
            
        return false;
    }

    /// <summary>
    /// Null entities and invalid bounds are rejected first. Anything not touching the sheet within
    /// 0.5 is also out, so every later test only refines overlapping entities.
    /// </summary>
    public static bool IsEntityBelongingToSheet(CadRenderEntity ent, CadBoundingBox2D sheetBounds)
    {
        if (ent == null || !ent.Bounds.IsValid) return false;
        
        // 엔티티가 시트 영역에 아주 약간이라도 걸쳐있는지 확인 (0.5mm 허용)
        if (!ent.Bounds.Intersects(sheetBounds, 0.5)) return false;

        // A dimension that none of these checks accepts is not rejected here. It falls through to
        // the generic bounds test and the kind switch below.
        if (ent.Kind == CadEntityKind.Dimension)
        {
            // 치수 문자 위치가 도각 경계 0.5mm 범위 내에 있는 경우
            if (sheetBounds.Contains(ent.TextPosition, 0.5)) return true;
            // Extension lines and arrows are accepted by their centre with a 0.5 tolerance. Other
            // sub-parts use -0.5 for their centre and for line endpoints.
            if (ent.SubEntities.Count > 0)
            {
                foreach (var sub in ent.SubEntities)
                {
                    if (sub.Bounds.IsValid)
                    {
                        // 치수 보조선 및 끝점 요소는 시트 경계선에 살짝 걸쳐있어도 도각 소속으로 간주
                        bool isExtOrTerm = sub.Kind == CadEntityKind.DimLine || sub.Kind == CadEntityKind.Arrow;
                        if (isExtOrTerm && sheetBounds.Contains(sub.Bounds.Center, 0.5)) return true;
                        
                        // 그 외 치수 서브 요소는 0.5mm 이내 포함 여부 확인
                        if (sheetBounds.Contains(sub.Bounds.Center, -0.5) || 
                            (sub.Kind == CadEntityKind.Line && (sheetBounds.Contains(sub.StartPoint, -0.5) || sheetBounds.Contains(sub.EndPoint, -0.5)))) return true;
                    }
                }
            }
            else if (sheetBounds.Contains(ent.DimLinePoint, 0.5) || sheetBounds.Contains(ent.DimExtPoint1, -0.5) || sheetBounds.Contains(ent.DimExtPoint2, -0.5))
            {
                return true;
            }
        }

        // Block inserts are decided entirely in this branch and never reach the switch below. For
        // a 420x297 sheet, a 300x200 block meets the 65% threshold (273 by 193.05) and is judged
        // by its centre alone.
        if (ent.Kind == CadEntityKind.BlockInsert)
        {
            // 도각 경계를 5% 이상 벗어나는 거대 블록(배경 2D, 마킹, Wipeout, 클리핑경계 등)은 도각(Sheet) 소속 요소로 판정하지 않음 (블록 통계/성능 최적화)
            if (ent.Bounds.Width > sheetBounds.Width * 1.05 || ent.Bounds.Height > sheetBounds.Height * 1.05)
            {
                return false;
            }

            // 도각 크기의 65% 이상인 대형 블록은 중심점 기준으로 판정
            if (ent.Bounds.Width >= sheetBounds.Width * 0.65 && ent.Bounds.Height >= sheetBounds.Height * 0.65)
            {
                return sheetBounds.Contains(ent.Bounds.Center, 0.5);
            }

            if (IsEntityBoundsBelongingToSheet(ent.Bounds, sheetBounds)) return true;
            // 블록 내 형상·삽입 서브 블록 중 하나라도 중앙부에 있으면 포함
            foreach (var sub in ent.SubEntities)
            {
                // A smaller block that fails the box test still counts when any valid sub-entity
                // has its centre on the sheet, tested with a -0.5 tolerance.
                if (sub.Bounds.IsValid && sheetBounds.Contains(sub.Bounds.Center, -0.5)) return true;
            }
            return false; // 경계선에 스치기만 한 배경 프레임 / 마킹 등은 도각 본체 블록으로 간주하지 않음
        }
        else
        {
            if (IsEntityBoundsBelongingToSheet(ent.Bounds, sheetBounds)) return true;
        }

        // Closed outlines larger than the sheet never qualify through their vertices below.
        if (ent.IsClosed && (ent.Bounds.Width > sheetBounds.Width * 1.05 || ent.Bounds.Height > sheetBounds.Height * 1.05))
            return false;

        // Lines and arcs qualify by either endpoint, open polylines by any vertex, and text by its
        // insertion point, all tested against the sheet. Closed polylines and any other kind end
        // as false.
        switch (ent.Kind)
        {
            case CadEntityKind.Line:
                return sheetBounds.Contains(ent.StartPoint, -1.0) || sheetBounds.Contains(ent.EndPoint, -1.0);
            case CadEntityKind.Polyline:
                if (!ent.IsClosed && ent.Vertices.Count > 0)
                {
                    foreach (var v in ent.Vertices)
                        if (sheetBounds.Contains(v, -1.0)) return true;
                }
                break;
            case CadEntityKind.Arc:
                return sheetBounds.Contains(ent.GetPointOnArc(ent.StartAngleDeg), -1.0) || sheetBounds.Contains(ent.GetPointOnArc(ent.EndAngleDeg), -1.0);
            case CadEntityKind.Text:
                return sheetBounds.Contains(ent.TextPosition, 0.5);
        }
        return false;
    }

    /// <summary>
    /// A null list or entity set makes this a no-op. An empty region list is filled by detection. A
    /// non-empty list keeps its bounds, indices and selection, and only EntityCount, PartNo and
    /// DrawingTitle are refreshed.
    /// </summary>
    public static void RefreshSheetRegionsFromLiveEntities(IList<CadBlockSheetRegion>? sheetRegions, IReadOnlyList<CadRenderEntity>? currentEntities, string? filePath = null)
    {
        if (sheetRegions == null || currentEntities == null) return;
        
        if (sheetRegions.Count == 0)
        {
            var rawBlockRegions = new List<CadBlockSheetRegion>();
            foreach (var ent in currentEntities)
            {
                if (ent.Kind != CadEntityKind.BlockInsert) continue;
                // Only block inserts with valid bounds of at least 100 by 70 are candidate
                // borders. Their part number and title come from their nested attribute texts.
                if (!ent.Bounds.IsValid || ent.Bounds.Width < 100.0 || ent.Bounds.Height < 70.0) continue;
                ExtractTitleBlockMetadataFromEntity(ent, out string foundPartNo, out string foundTitle);
                rawBlockRegions.Add(new CadBlockSheetRegion
                {
                    BlockName = string.IsNullOrWhiteSpace(ent.BlockName) ? "DrawingBorder" : ent.BlockName,
                    PartNo = foundPartNo,
                    DrawingTitle = foundTitle,
                    Bounds = ent.Bounds
                });
            }
            // Full extents come from the corners of every valid entity box. With none, a fixed
            // default box is used so the model fallback still has bounds.
            var allPoints = new List<CadPoint2D>(currentEntities.Count * 2);
            foreach (var entity in currentEntities)
            {
                if (!entity.Bounds.IsValid) continue;
                allPoints.Add(new CadPoint2D(entity.Bounds.MinX, entity.Bounds.MinY));
                allPoints.Add(new CadPoint2D(entity.Bounds.MaxX, entity.Bounds.MaxY));
            }
            var fullExtents = allPoints.Count >= 2 ? CadBoundingBox2D.FromPoints(allPoints) : new CadBoundingBox2D(0, 0, 420.0, 297.0);
            
            // A null path falls back to "Drawing.dwg", so a model-only result is titled "Drawing".
            var regionsToFill = FilterAndSortSheetRegions(rawBlockRegions, currentEntities.ToList(), fullExtents, Path.GetFileName(filePath ?? "Drawing.dwg"));
                
            foreach (var r in regionsToFill)
            {
                sheetRegions.Add(r);
            }
            return;
        }

        // Each pass rebuilds the metadata from the entities currently on the sheet. Blank results
        // do not overwrite PartNo or DrawingTitle, so earlier values survive.
        foreach (var sheet in sheetRegions)
        {
            int count = 0;
            var metaPartNo = "";
            var metaTitle = "";
            var metaFallbackTitle = "";
            var ptListTexts = new List<string>();

            foreach (var ent in currentEntities)
            {
                if (IsEntityBelongingToSheet(ent, sheet.Bounds))
                {
                    count++;
                    if (ent.Kind == CadEntityKind.BlockInsert && ent.SubEntities.Count > 0)
                    {
                        // Part-list blocks only contribute a description candidate. Any other
                        // block is scanned recursively, and the first non-blank part number and
                        // title found in entity order are kept.
                        if (ent.BlockName.StartsWith("PART LIST", StringComparison.OrdinalIgnoreCase))
                        {
                            var psub = ent.SubEntities.FirstOrDefault(s => s.Kind == CadEntityKind.Text && 
                                (string.Equals(s.AttributeTag, "02", StringComparison.OrdinalIgnoreCase) || s.AttributeTag.Contains("DESC", StringComparison.OrdinalIgnoreCase)));
                            if (psub != null && !string.IsNullOrWhiteSpace(psub.TextValue))
                            {
                                ptListTexts.Add(psub.TextValue.Trim());
                            }
                        }
                        else
                        {
                            ExtractTitleBlockMetadataFromEntity(ent, out string innerPartNo, out string innerTitle);
                            if (string.IsNullOrWhiteSpace(metaPartNo) && !string.IsNullOrWhiteSpace(innerPartNo)) metaPartNo = innerPartNo;
                            if (string.IsNullOrWhiteSpace(metaTitle) && !string.IsNullOrWhiteSpace(innerTitle)) metaTitle = innerTitle;
                        }
                    }
                    else if (ent.Kind == CadEntityKind.Text && !string.IsNullOrWhiteSpace(ent.AttributeTag) && !string.IsNullOrWhiteSpace(ent.TextValue))
                    {
                        ClassifyTitleBlockTagValue(ent.AttributeTag, ent.TextValue, ref metaPartNo, ref metaTitle, ref metaFallbackTitle);
                    }
                }
            }

            // Title priority: a single part-list description wins, then the first title-tag value,
            // then the first value tagged "2".
            if (ptListTexts.Count == 1 && !string.IsNullOrWhiteSpace(ptListTexts[0]))
            {
                metaTitle = ptListTexts[0];
            }
            else if (string.IsNullOrWhiteSpace(metaTitle) && !string.IsNullOrWhiteSpace(metaFallbackTitle))
            {
                metaTitle = metaFallbackTitle;
            }

            sheet.EntityCount = count;
            if (!string.IsNullOrWhiteSpace(metaPartNo))
            {
                sheet.PartNo = metaPartNo;
            }
            if (!string.IsNullOrWhiteSpace(metaTitle))
            {
                sheet.DrawingTitle = metaTitle;
            }
        }
    }

    /// <summary>
    /// Walks the sub-entity tree depth first, classifying each text before descending into its
    /// children, so slots fill in that visiting order. A missing title falls back to the tag "2"
    /// value, and a missing part number stays "".
    /// </summary>
    private static void ExtractTitleBlockMetadataFromEntity(CadRenderEntity blockEnt, out string partNo, out string drawingTitle)
    {
        string foundPartNo = "";
        string foundTitle = "";
        string fallbackTitle = "";

        void ScanSub(CadRenderEntity cur)
        {
            foreach (var s in cur.SubEntities)
            {
                if (s.Kind == CadEntityKind.Text && !string.IsNullOrWhiteSpace(s.AttributeTag) && !string.IsNullOrWhiteSpace(s.TextValue))
                {
                    ClassifyTitleBlockTagValue(s.AttributeTag, s.TextValue, ref foundPartNo, ref foundTitle, ref fallbackTitle);
                }
                if (s.SubEntities.Count > 0) ScanSub(s);
            }
        }
        ScanSub(blockEnt);
        partNo = foundPartNo;
        drawingTitle = !string.IsNullOrWhiteSpace(foundTitle) ? foundTitle : fallbackTitle;
    }

    /// <summary>
    /// Uses the tag trimmed and uppercased and the value trimmed. Each call fills at most one slot,
    /// tried in the order part number, title, fallback, and a filled slot is never overwritten.
    /// With tag "PART_NAME" and value "BRACKET", the NAME match makes it a title tag, so the value
    /// becomes the title. With tag "TITLE" and value "AB-12-X", the pattern match makes it the part
    /// number when that slot is still empty.
    /// </summary>
    private static void ClassifyTitleBlockTagValue(string rawTag, string rawVal, ref string partNo, ref string drawingTitle, ref string fallbackTitle)
    {
        var upTag = (rawTag ?? "").Trim().ToUpperInvariant();
        var val = (rawVal ?? "").Trim();
        if (string.IsNullOrWhiteSpace(val)) return;
        bool isTitleTag = upTag == "3" || upTag.Contains("NAME") || upTag.Contains("TITLE") || upTag.Contains("DESC") || upTag.Contains("품명") || upTag.Contains("명칭");

        if (string.IsNullOrEmpty(partNo))
        {
            // Substring tests are broad: any tag containing "NO" counts as a part number unless it
            // is a title tag such as PART_NAME, and a value shaped like "AB-12-X" counts regardless
            // of its tag.
            if (upTag == "8" || (!isTitleTag && (upTag.Contains("PART") || upTag.Contains("DWG") || upTag.Contains("NO") || upTag.Contains("CODE") || upTag.Contains("품번") || upTag.Contains("도번"))) ||
                Regex.IsMatch(val, @"^[A-Z0-9]{2,}-[A-Z0-9]{2,}-[A-Z0-9-]+$", RegexOptions.IgnoreCase))
            {
                partNo = val;
                return;
            }
        }

        if (string.IsNullOrEmpty(drawingTitle))
        {
            if (isTitleTag)
            {
                drawingTitle = val;
                return;
            }
        }

        // A value tagged "2" is kept only as a fallback, and only when it was not already taken as
        // a part number or title.
        if (string.IsNullOrEmpty(fallbackTitle) && upTag == "2")
            fallbackTitle = val;
    }

    /// <summary>
    /// Orientation follows the sheet's aspect: landscape or square gives 1280x905 pixels against
    /// 420 mm of paper width, and portrait gives 905x1280 against 297 mm. The bitmap fits the paper
    /// with no margin guide, and the bitmap and encoded image are disposed once the bytes are
    /// copied out.
    /// </summary>
    public static byte[] RenderSheetPreviewPngBytes(IReadOnlyList<CadRenderEntity> entities, HashSet<string> visibleLayers, CadBoundingBox2D sheetBounds, bool useMonochromeCtb = true, bool showLineWeights = true, string? plotStyleFileName = null)
    {
        bool isLandscape = sheetBounds.Width >= sheetBounds.Height;
        int width = isLandscape ? 1280 : 905;
        int height = isLandscape ? 905 : 1280;

        // 시트프리뷰(썸네일) 전용 마진 가이드라인 비활성화 및 실무 플랜탭 종이규격 비율 동기화
        double paperWidthMm = isLandscape ? 420.0 : 297.0;
        using var bmp = RenderPlotBitmap(entities, visibleLayers, sheetBounds, width, height, useMonochromeCtb, showLineWeights, true, 100.0, paperWidthMm, false, plotStyleFileName);
        using var image = SKImage.FromBitmap(bmp);
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    /// <summary>
    /// The caller owns and must dispose the returned bitmap. Entities are drawn in list order onto
    /// a white background.
    /// </summary>
    public static SKBitmap RenderPlotBitmap(IReadOnlyList<CadRenderEntity> entities, HashSet<string> visibleLayers, CadBoundingBox2D plotBounds, int pixelWidth, int pixelHeight, bool useMonochromeCtb, bool showLineWeights, bool fitToPaper = true, double customScalePercent = 100.0, double paperWidthMm = 420.0, bool drawMarginGuide = false, string? plotStyleFileName = null)
    {

        var bitmap = new SKBitmap(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        
        // CAD 출력(Plot)의 여백(Plot Margin) 설정 산정
        double marginRatio = drawMarginGuide ? 0.032 : 0.016; // 시트프리뷰(false)는 1.6% 여백으로 시트 경계선 꽉 채움, 플랜탭(true)은 표준 3.2% 여백
        // The margin is a fraction of the shorter side. At 1280x905 with no guide, it is 905 ×
        // 0.016 = 14.48 px, leaving 1251.04 by 876.04 px of drawable area.
        double paperMargin = Math.Min(pixelWidth, pixelHeight) * marginRatio;
        double availWidth = Math.Max(10.0, pixelWidth - paperMargin * 2);
        double availHeight = Math.Max(10.0, pixelHeight - paperMargin * 2);

        // 여백 가이드가 켜진 경우에만 인쇄 여백 테두리선 그리기
        if (drawMarginGuide)
        {
            using var paperMarginPaint = new SKPaint
            {
                Color = new SKColor(203, 213, 225), // Slate 300, subtle and professional plotting margin guide
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.2f,
                PathEffect = SKPathEffect.CreateDash([6, 4], 0),
                IsAntialias = true
            };
            canvas.DrawRect(SKRect.Create((float)paperMargin, (float)paperMargin, (float)availWidth, (float)availHeight), paperMarginPaint);
        }

        double activePlotW = Math.Max(1.0, plotBounds.Width);
        double activePlotH = Math.Max(1.0, plotBounds.Height);
        // For a 420x297 plot area in that space, min(1251.04/420, 876.04/297) = min(2.979, 2.950)
        // gives 2.950 px per drawing unit, so the height limits the fit.
        double fitScale = Math.Min(availWidth / activePlotW, availHeight / activePlotH);

        double pxPerMmPaper = pixelWidth / Math.Max(10.0, paperWidthMm);

        // Without fit-to-paper, the scale is pixels per paper millimetre times a percentage
        // clamped to 5–500%. At 1280 px over 420 mm, 100% gives 3.048 px per unit.
        double scale = fitToPaper ? fitScale : (pxPerMmPaper * (Math.Clamp(customScalePercent, 5.0, 500.0) / 100.0));
        double centerX = plotBounds.Center.X;
        double centerY = plotBounds.Center.Y;

        // An explicit style file name wins. Otherwise the table is chosen by the monochrome flag.
        string plotTableName = !string.IsNullOrWhiteSpace(plotStyleFileName) ? plotStyleFileName! : (useMonochromeCtb ? "monochrome.ctb" : "acad.ctb");
        CadPlotStyleTable plotTable = CadPlotStyleService.GetPlotStyleTable(plotTableName);

        float stylePx = (float)(pxPerMmPaper / 5.5);
        // The dash lengths scale with paper resolution within 0.85–1.5. At 3.048 px/mm, 3.048/5.5
        // = 0.554 is clamped up to 0.85.
        float styleScale = Math.Clamp(stylePx, 0.85f, 1.50f);

        using var strokePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
        using var fillPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var textFont = new SKFont(SKTypeface.FromFamilyName("Malgun Gothic", SKFontStyle.Normal), 14);
        using var textPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };

        using var dashEffect = SKPathEffect.CreateDash([10 * styleScale, 5 * styleScale], 0);
        using var centerEffect = SKPathEffect.CreateDash([20 * styleScale, 5 * styleScale, 4 * styleScale, 5 * styleScale], 0);
        using var phantomEffect = SKPathEffect.CreateDash([22 * styleScale, 4.5f * styleScale, 4 * styleScale, 4.5f * styleScale, 4 * styleScale, 4.5f * styleScale], 0);

        // World to bitmap pixels, the mirror of the window's WorldToScreen (Y flipped).
        SKPoint ToScreen(CadPoint2D p)
            => new SKPoint((float)(pixelWidth * 0.5 + (p.X - centerX) * scale), (float)(pixelHeight * 0.5 - (p.Y - centerY) * scale));

        // Plot colour and weight from the plot style table, dash by line type, then the shared drawer.
        void DrawPlotEntity(CadRenderEntity ent)
        {
            var (plotColor, plotLwMm) = CadPlotStyleService.ResolveEntityPlotAppearance(ent, plotTable, showLineWeights);
            strokePaint.Color = plotColor;
            fillPaint.Color = plotColor;
            textPaint.Color = plotColor;
            // Plot line weights in millimetres become pixels with a 1 px floor. A 0.5 mm weight at
            // 3.048 px/mm gives 1.52 px.
            strokePaint.StrokeWidth = (float)Math.Max(1.0, plotLwMm * pxPerMmPaper);
            strokePaint.PathEffect = ent.IsPhantomLine ? phantomEffect :
                                     ent.IsCenterLine ? centerEffect :
                                     ent.IsDashed ? dashEffect : null;
            DrawSingleEntityOnSkiaCanvas(canvas, ent, scale, ToScreen, strokePaint, fillPaint, textFont, textPaint, isPlotMode: true);
        }

        // 물리적 종이 출력 영역의 실제 경계를 픽셀화 산정
        var physicalClipA = ToScreen(new CadPoint2D(plotBounds.MinX, plotBounds.MaxY));
        var physicalClipB = ToScreen(new CadPoint2D(plotBounds.MaxX, plotBounds.MinY));
        // The clip covers the plot bounds plus a small outset so that edge strokes are not cut. At
        // 3.048 px/mm, 0.25 mm is 0.762 px, so the 1.2 px floor applies.
        float clipOutsetPx = Math.Max(1.2f, (float)(pxPerMmPaper * 0.25));
        var physicalClipRect = new SKRect(
            Math.Min(physicalClipA.X, physicalClipB.X) - clipOutsetPx,
            Math.Min(physicalClipA.Y, physicalClipB.Y) - clipOutsetPx,
            Math.Max(physicalClipA.X, physicalClipB.X) + clipOutsetPx,
            Math.Max(physicalClipA.Y, physicalClipB.Y) + clipOutsetPx
        );
        // Save and Restore bracket the clip so it does not remain on the canvas after drawing.
        canvas.Save();
        canvas.ClipRect(physicalClipRect, SKClipOperation.Intersect, false);

        // The filters echo the membership rules: hidden layers, boxes not touching the plot area
        // within 1.0, oversized closed outlines, and large blocks whose centre is off the area are
        // skipped. Entities that only partly overlap are still drawn, and the clip trims them.
        foreach (var entity in entities)
        {
            if (!visibleLayers.Contains(entity.LayerName)) continue;
            
            // 출력 영역(1mm 허용)과 겹치지 않는 요소 제외
            if (!entity.Bounds.Intersects(plotBounds, 1.0))
                continue;

            // 시트 도각 크기의 105%를 초과하는 2D 배경도형(클리핑경계, PAGE 프레임 등) 미리보기 최적화 산정 제외
            if (entity.IsClosed && (entity.Bounds.Width > plotBounds.Width * 1.05 || entity.Bounds.Height > plotBounds.Height * 1.05))
                continue;

            // 도각 크기의 65% 이상인 대형 블록은 중심점이 출력 영역 안에 있을 때만 그림
            if (entity.Kind == CadEntityKind.BlockInsert && entity.Bounds.Width >= plotBounds.Width * 0.65 && entity.Bounds.Height >= plotBounds.Height * 0.65)
            {
                if (!plotBounds.Contains(entity.Bounds.Center, 0.5))
                    continue;
            }

            DrawPlotEntity(entity);
        }
        canvas.Restore();
        // The canvas is disposed at return, but the bitmap it drew on is handed to the caller.
        return bitmap;
    }
}
