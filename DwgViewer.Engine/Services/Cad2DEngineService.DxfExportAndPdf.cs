/*
 * Writes on-screen edits back into ACadSharp entities, prepares a CadDocument for DXF output,
 * rewrites a DXF text file already on disk, and exports a plot to a one-page PDF.
 * SyncLiveModificationsToAcadEntity compares each CadRenderEntity with its source entity and
 * copies only the fields that differ: layer, colour, geometry, text, and block attributes.
 * SanitizeCadDocumentForDxfExport sets header values, removes block records that nothing reaches,
 * and clears extended data. PostProcessDxfTextFileForAutoCadCompatibility works on the written
 * file as code/value line pairs. ExportPlotToLocalPdfAsync renders a bitmap and places it on the
 * PDF page.
 */
using ACadSharp;
using ACadSharp.Entities;
using DwgViewer.Engine.Common;
using DwgViewer.Engine.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace DwgViewer.Engine.Services
{
    public sealed partial class Cad2DEngineService
    {
        // ──────────────────────────────────────────────────────────────
        // ★★★ 저장 및 병합 엔진 (SyncToAcad & Export) ★★★
        // ──────────────────────────────────────────────────────────────

        /// <summary>
        /// CadRenderEntity의 변경 내역을 원본 ACadSharp.Entities.Entity 객체로 역반영/동기화합니다.
        /// </summary>
        private static void SyncLiveModificationsToAcadEntity(ACadSharp.Entities.Entity acadEnt, CadRenderEntity liveEnt, ACadSharp.CadDocument doc)
        {
            // 1. Layer 동기화
            if (!string.IsNullOrWhiteSpace(liveEnt.LayerName) && doc.Layers.TryGetValue(liveEnt.LayerName, out var layer))
            {
                // The layer changes only when the live name is not blank and already exists in the
                // document's layer table; an unknown name leaves the old layer in place.
                acadEnt.Layer = layer;
            }

            // 2. Color 및 명시적 팔레트(ACI) 보존/동기화
            if (liveEnt.IsColorByLayer)
            {
                // An entity that is already ByLayer or ByBlock keeps that setting, so only an
                // explicit colour is reset to ByLayer.
                if (!acadEnt.Color.IsByLayer && !acadEnt.Color.IsByBlock)
                {
                    acadEnt.Color = ACadSharp.Color.ByLayer;
                }
            }
            else if (acadEnt is not ACadSharp.Entities.Leader)
            {
                // 원본 엔티티의 현재 실질 색상과 에디터 설정 색상을 비교합니다.
                var (origR, origG, origB) = ResolveDisplayColor(acadEnt.Color, null);
                // Each RGB channel may differ by up to 3 before the colours count as different.
                // For example, original (255,0,0) against live (253,0,0) differs by 2, so the
                // colours count as equal.
                bool colorDiff = Math.Abs(origR - liveEnt.ColorR) > 3 ||
                                 Math.Abs(origG - liveEnt.ColorG) > 3 ||
                                 Math.Abs(origB - liveEnt.ColorB) > 3;

                // 원본이 명시적 팔레트(ACI, TrueColor 등)이고 색상이 일치하면 그대로 유지하고,
                // 원본이 ByLayer이거나 색상이 다르거나 인덱스가 범위를 벗어나면 명시적 팔레트로 갱신합니다.
                if (acadEnt.Color.IsByLayer || colorDiff || acadEnt.Color.Index < 0 || acadEnt.Color.Index > 255)
                {
                    // This runs when the original is ByLayer, the colours differ, or the index
                    // falls outside 0..255. Otherwise an explicit colour that matches is kept
                    // exactly as it was stored.
                    acadEnt.Color = ResolveAcadIndexColor(liveEnt.AciColorIndex, liveEnt.ColorR, liveEnt.ColorG, liveEnt.ColorB);
                }
            }

            // 3. 기하학적 속성 및 텍스트 좌표 동기화
            switch (acadEnt)
            {
                // Only X and Y come from the live entity; each point keeps its original Z.
                case ACadSharp.Entities.Line ln when liveEnt.Kind == CadEntityKind.Line:
                    ln.StartPoint = new CSMath.XYZ(liveEnt.StartPoint.X, liveEnt.StartPoint.Y, ln.StartPoint.Z);
                    ln.EndPoint = new CSMath.XYZ(liveEnt.EndPoint.X, liveEnt.EndPoint.Y, ln.EndPoint.Z);
                    break;
                case ACadSharp.Entities.Circle cir when liveEnt.Kind == CadEntityKind.Circle:
                    cir.Center = new CSMath.XYZ(liveEnt.Center.X, liveEnt.Center.Y, cir.Center.Z);
                    // The radius is held at 0.01 or more, so a zero or negative live radius
                    // becomes 0.01.
                    cir.Radius = Math.Max(0.01, liveEnt.RadiusX);
                    break;
                case ACadSharp.Entities.Arc arc when liveEnt.Kind == CadEntityKind.Arc:
                    arc.Center = new CSMath.XYZ(liveEnt.Center.X, liveEnt.Center.Y, arc.Center.Z);
                    arc.Radius = Math.Max(0.01, liveEnt.RadiusX);
                    // Live angles are in degrees and the entity stores radians; 90° becomes π/2
                    // (about 1.5708).
                    arc.StartAngle = liveEnt.StartAngleDeg * Math.PI / 180.0;
                    arc.EndAngle = liveEnt.EndAngleDeg * Math.PI / 180.0;
                    break;
                // Vertices are copied only when both lists have the same count. A polyline whose
                // vertex count changed keeps all of its old vertices.
                case ACadSharp.Entities.LwPolyline pl when liveEnt.Kind == CadEntityKind.Polyline && pl.Vertices.Count == liveEnt.Vertices.Count:
                    for (int i = 0; i < pl.Vertices.Count; i++)
                    {
                        // Each vertex is read, given a new XY location, and stored back at the
                        // same index, so its other fields are kept.
                        var v = pl.Vertices[i];
                        v.Location = new CSMath.XY(liveEnt.Vertices[i].X, liveEnt.Vertices[i].Y);
                        pl.Vertices[i] = v;
                    }
                    break;
                case ACadSharp.Entities.TextEntity te when liveEnt.Kind == CadEntityKind.Text:
                    // The stored value is compared in cleaned form. Unedited text therefore keeps
                    // its original codes instead of being replaced by the cleaned string.
                    var cleanExistingText = CleanAutoCadText(te.Value, te.Style?.Filename);
                    if (!string.Equals(cleanExistingText, liveEnt.TextValue, StringComparison.Ordinal))
                    {
                        // Line breaks become spaces before the value is stored in this single-line
                        // text entity.
                        te.Value = liveEnt.TextValue.Replace("\n", " ");
                    }

                    te.Height = Math.Max(0.5, liveEnt.TextHeight);
                    te.Rotation = liveEnt.TextRotationDeg * Math.PI / 180.0;
                    // The alignment point is the anchor only when the justification is not
                    // Left/Baseline and that point is not at the origin. Otherwise the insert
                    // point is the anchor.
                    bool teAligned = (te.HorizontalAlignment != TextHorizontalAlignment.Left ||
                                      te.VerticalAlignment != TextVerticalAlignmentType.Baseline) &&
                                     (Math.Abs(te.AlignmentPoint.X) > 1e-6 || Math.Abs(te.AlignmentPoint.Y) > 1e-6);
                    var rawAnchor = teAligned ? te.AlignmentPoint : te.InsertPoint;
                    // The live position is compared with the anchor. For example, live (10,5)
                    // against anchor (8,5) gives a shift of 2 in X and 0 in Y.
                    double moveDx = liveEnt.TextPosition.X - rawAnchor.X;
                    double moveDy = liveEnt.TextPosition.Y - rawAnchor.Y;
                    if (Math.Abs(moveDx) > 0.0001 || Math.Abs(moveDy) > 0.0001)
                    {
                        // The insert point is always shifted. The alignment point moves by the
                        // same amount when it is the anchor, so the two stay the same distance
                        // apart.
                        te.InsertPoint = new CSMath.XYZ(te.InsertPoint.X + moveDx, te.InsertPoint.Y + moveDy, te.InsertPoint.Z);
                        if (teAligned)
                            te.AlignmentPoint = new CSMath.XYZ(te.AlignmentPoint.X + moveDx, te.AlignmentPoint.Y + moveDy, te.AlignmentPoint.Z);
                    }
                    break;
                case ACadSharp.Entities.MText mt when liveEnt.Kind == CadEntityKind.Text:
                    var cleanExistingMT = CleanAutoCadText(mt.Value, mt.Style?.Filename);
                    if (!string.Equals(cleanExistingMT, liveEnt.TextValue, StringComparison.Ordinal))
                    {
                        // The height is updated here only when the text content changed; a height
                        // edit on its own does not reach the MText.
                        mt.Value = liveEnt.TextValue;
                        mt.Height = Math.Max(0.5, liveEnt.TextHeight);
                    }
                    double mtDx = liveEnt.TextPosition.X - mt.InsertPoint.X;
                    double mtDy = liveEnt.TextPosition.Y - mt.InsertPoint.Y;
                    if (Math.Abs(mtDx) > 0.0001 || Math.Abs(mtDy) > 0.0001)
                    {
                        // Unlike TextEntity, the MText insert point is set directly to the live
                        // position instead of being shifted by a delta.
                        mt.InsertPoint = new CSMath.XYZ(liveEnt.TextPosition.X, liveEnt.TextPosition.Y, mt.InsertPoint.Z);
                    }
                    break;
                case ACadSharp.Entities.Dimension dim when liveEnt.Kind == CadEntityKind.Dimension:
                    // The comparison text comes from the first MText in the dimension block, then
                    // the first TextEntity, then the dimension's own Text. Each is cleaned with
                    // the node's style font or the dimension style's font.
                    string originalText = string.Empty;
                    if (dim.Block != null)
                    {
                        var mtNode = dim.Block.Entities.OfType<ACadSharp.Entities.MText>().FirstOrDefault();
                        if (mtNode != null)
                        {
                            originalText = CleanAutoCadText(mtNode.Value, mtNode.Style?.Filename ?? dim.Style?.Style?.Filename);
                        }
                        else
                        {
                            var teNode = dim.Block.Entities.OfType<ACadSharp.Entities.TextEntity>().FirstOrDefault();
                            if (teNode != null)
                            {
                                originalText = CleanAutoCadText(teNode.Value, teNode.Style?.Filename ?? dim.Style?.Style?.Filename);
                            }
                        }
                    }
                    if (string.IsNullOrWhiteSpace(originalText)) originalText = CleanAutoCadText(dim.Text, dim.Style?.Style?.Filename);

                    // The text is written only when the live and original values are both
                    // non-blank and differ. A blank live value never clears a dimension's text.
                    if (!string.IsNullOrWhiteSpace(liveEnt.TextValue) && !string.IsNullOrWhiteSpace(originalText) && 
                        !string.Equals(originalText, liveEnt.TextValue, StringComparison.Ordinal))
                    {
                        dim.Text = liveEnt.TextValue;
                        if (dim.Block != null)
                        {
                            // Every MText and TextEntity in the dimension block receives the same
                            // new value, so the displayed block matches dim.Text.
                            foreach (var ent in dim.Block.Entities)
                            {
                                if (ent is ACadSharp.Entities.MText blockMText) blockMText.Value = liveEnt.TextValue;
                                else if (ent is ACadSharp.Entities.TextEntity blockText) blockText.Value = liveEnt.TextValue;
                            }
                        }
                    }
                    break;
                case ACadSharp.Entities.Insert ins when liveEnt.Kind == CadEntityKind.BlockInsert:
                    // 블록 그룹 움직임 시 속성 좌표(Tag/Attribute) 동기화
                    double insertDx = liveEnt.StartPoint.X - ins.InsertPoint.X;
                    double insertDy = liveEnt.StartPoint.Y - ins.InsertPoint.Y;
                    if (Math.Abs(insertDx) > 0.0001 || Math.Abs(insertDy) > 0.0001)
                    {
                        // Attributes move by the same delta as the insert point. An attribute's
                        // alignment point is shifted only when it is not at the origin.
                        ins.InsertPoint = new CSMath.XYZ(ins.InsertPoint.X + insertDx, ins.InsertPoint.Y + insertDy, ins.InsertPoint.Z);
                        if (ins.Attributes != null)
                        {
                            foreach (AttributeEntity attr in ins.Attributes)
                            {
                                attr.InsertPoint = new CSMath.XYZ(attr.InsertPoint.X + insertDx, attr.InsertPoint.Y + insertDy, attr.InsertPoint.Z);
                                if (Math.Abs(attr.AlignmentPoint.X) > 1e-6 || Math.Abs(attr.AlignmentPoint.Y) > 1e-6)
                                {
                                    attr.AlignmentPoint = new CSMath.XYZ(attr.AlignmentPoint.X + insertDx, attr.AlignmentPoint.Y + insertDy, attr.AlignmentPoint.Z);
                                }
                            }
                        }
                    }
                    if (ins.Attributes != null && liveEnt.SubEntities.Count > 0)
                    {
                        // Attributes are matched by tag, ignoring case. The first collected
                        // sub-entity with that tag supplies the value; attributes without a match
                        // are left unchanged.
                        var allBlockAttrs = CollectAllBlockAttributes(liveEnt);
                        foreach (AttributeEntity attr in ins.Attributes)
                        {
                            var matchSub = allBlockAttrs.FirstOrDefault(a => string.Equals(a.AttributeTag, attr.Tag, StringComparison.OrdinalIgnoreCase));
                            if (matchSub != null)
                            {
                                // The attribute's MText value is used for comparison when it is
                                // non-blank, and the plain Value is used otherwise.
                                var origVal = CleanAutoCadText(!string.IsNullOrWhiteSpace(attr.MText?.Value) ? attr.MText.Value : attr.Value, attr.Style?.Filename);
                                if (!string.Equals(origVal, matchSub.TextValue, StringComparison.Ordinal))
                                {
                                    attr.Value = matchSub.TextValue;
                                    if (attr.MText != null) attr.MText.Value = matchSub.TextValue;
                                }
                            }
                        }
                    }
                    break;
            }
        }



        /// <summary>
        /// ACadSharp에서 DXF로 내보내기 직전 문서를 정리합니다.
        /// - 헤더 버전/코드 페이지를 설정
        /// - 참조되지 않는 블록을 BlockRecords에서 제거(*Model_Space, *Paper_Space는 보존)
        /// - 확장 데이터(XData)와 해치 시드 포인트 정리
        /// </summary>
        private static void SanitizeCadDocumentForDxfExport(CadDocument doc)
        {
            // The version, code page, and model-space flag are set on every call. Whatever the
            // loaded header held is overwritten.
            if (doc.Header != null)
            {
                doc.Header.Version = ACadVersion.AC1015;
                doc.Header.CodePage = "ANSI_949";
                doc.Header.ShowModelSpace = true;
                // The extended-names flag is found by reflection under either property name. It is
                // set only when such a property exists, is writable, and is a bool.
                PropertyInfo? extendedNamesProp = doc.Header.GetType().GetProperty("UseExtendedNames") ?? doc.Header.GetType().GetProperty("ExtendedNames");
                if (extendedNamesProp != null && extendedNamesProp.CanWrite && extendedNamesProp.PropertyType == typeof(bool))
                {
                    extendedNamesProp.SetValue(doc.Header, true);
                }
            }

            if (doc.BlockRecords != null)
            {
                // Model space is walked below through doc.Entities; the layout blocks are marked
                // and walked after MarkBlockUsed, so they and the blocks inserted on them stay.
                var usedBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "*Model_Space" };

                // The method marks a block and then, recursively, every block inserted or
                // referenced by a dimension inside it. Add returns false for a name already seen,
                // which stops repeats and cycles.
                void MarkBlockUsed(string name)
                {
                    if (string.IsNullOrEmpty(name) || !usedBlocks.Add(name))
                    {
                        return;
                    }

                    if (doc.BlockRecords.TryGetValue(name, out var record))
                    {
                        foreach (var nested in record.Entities)
                        {
                            if (nested is ACadSharp.Entities.Insert nestedIns && nestedIns.Block != null)
                            {
                                MarkBlockUsed(nestedIns.Block.Name);
                            }
                            else if (nested is ACadSharp.Entities.Dimension nestedDim && nestedDim.Block != null)
                            {
                                MarkBlockUsed(nestedDim.Block.Name);
                            }
                        }
                    }
                }

                // Layout blocks are collected into a list first, because marking them also reads
                // the same BlockRecords collection.
                foreach (var layout in doc.BlockRecords.Where(b => b.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    MarkBlockUsed(layout.Name);
                }

                foreach (var e in doc.Entities)
                {
                    if (e is ACadSharp.Entities.Insert ins && ins.Block != null)
                    {
                        MarkBlockUsed(ins.Block.Name);
                    }
                    else if (e is ACadSharp.Entities.Dimension dim && dim.Block != null)
                    {
                        MarkBlockUsed(dim.Block.Name);
                    }
                }

                // Arrow blocks named by dimension styles are kept even when no entity inserts
                // them.
                if (doc.DimensionStyles != null)
                {
                    foreach (var ds in doc.DimensionStyles)
                    {
                        if (ds.DimArrow1 != null)
                        {
                            MarkBlockUsed(ds.DimArrow1.Name);
                        }
                        if (ds.DimArrow2 != null)
                        {
                            MarkBlockUsed(ds.DimArrow2.Name);
                        }
                        if (ds.LeaderArrow != null)
                        {
                            MarkBlockUsed(ds.LeaderArrow.Name);
                        }
                    }
                }

                // Unused records are snapshotted with ToList before removal so that the collection
                // is not changed while it is being enumerated. A record the library refuses to
                // remove is skipped silently.
                foreach (var br in doc.BlockRecords.Where(b => !usedBlocks.Contains(b.Name)).ToList())
                {
                    try
                    {
                        doc.BlockRecords.Remove(br.Name);
                    }
                    catch
                    {
                    }
                }
            }

            // Extended data is cleared from dimension styles, layers, line types, block records,
            // their entities, and model-space entities.
            if (doc.DimensionStyles != null)
            {
                foreach (var ds in doc.DimensionStyles)
                {
                    ds.ExtendedData?.Clear();
                }
            }

            if (doc.Layers != null)
            {
                foreach (var layer in doc.Layers)
                {
                    layer.ExtendedData?.Clear();
                }
            }

            if (doc.LineTypes != null)
            {
                foreach (var lt in doc.LineTypes)
                {
                    lt.ExtendedData?.Clear();
                }
            }

            // Inside every remaining block, including the layout blocks, each entity loses its
            // extended data, and hatches lose their seed points.
            if (doc.BlockRecords != null)
            {
                foreach (var br in doc.BlockRecords)
                {
                    br.ExtendedData?.Clear();
                    foreach (var e in br.Entities)
                    {
                        e.ExtendedData?.Clear();
                        if (e is Hatch h)
                        {
                            h.SeedPoints.Clear();
                        }
                    }
                }
            }

            // The same clearing runs on doc.Entities, which holds the model-space entities.
            foreach (var e in doc.Entities)
            {
                e.ExtendedData?.Clear();
                if (e is Hatch h)
                {
                    h.SeedPoints.Clear();
                }
            }
        }




        /// <summary>
        /// The file is rewritten in place as pairs of group-code and value lines. The method drops
        /// ACAD_XDICTIONARY groups and some hatch group-47 pairs, and it replaces everything from
        /// the OBJECTS section onward with a fixed block. A missing file or blank path returns
        /// without any change.
        /// </summary>
        private static void PostProcessDxfTextFileForAutoCadCompatibility(string dxfFilePath)
        {
            if (string.IsNullOrWhiteSpace(dxfFilePath) || !File.Exists(dxfFilePath))
            {
                return;
            }

            // Code page 949 is not available on .NET until the code-pages provider is
            // registered; without this, GetEncoding(949) throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Pure 7-bit files are read and written as Latin1, which keeps every byte unchanged.
            byte[] rawBytes = File.ReadAllBytes(dxfFilePath);
            Encoding readerEncoding = Encoding.Latin1;
            Encoding writerEncoding = Encoding.Latin1;
            bool hasHighBit = false;

            foreach (byte b in rawBytes)
            {
                if (b >= 0x80)
                {
                    hasHighBit = true;
                    break;
                }
            }

            // If the high bytes form valid UTF-8, the text is decoded as UTF-8 and re-encoded in
            // code page 949. Bytes that fail strict UTF-8 decoding are kept as Latin1, so they
            // round-trip unchanged.
            if (hasHighBit)
            {
                try
                {
                    var utf8Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
                    _ = utf8Strict.GetString(rawBytes);
                    readerEncoding = utf8Strict;
                    writerEncoding = Encoding.GetEncoding(949);
                }
                catch (DecoderFallbackException)
                {
                    // 원본이 원래부터 CP949(EUC-KR) 계열이면 UTF-8 해석에 실패하므로 그대로 유지합니다.
                }
            }

            string text = readerEncoding.GetString(rawBytes);
            // A leading byte-order mark character is removed so that the first group code parses
            // as plain text.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }

            // Both CRLF and LF line endings are accepted. Fewer than 4 lines cannot hold even two
            // pairs, so the file is left untouched.
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length < 4)
            {
                return;
            }

            var cleaned = new List<string>(lines.Length);
            bool inHatchEntity = false;
            bool afterHatchSubclassMarker = false;
            bool hasPolylineBoundaryPath = false;
            bool wroteCompatibleObjectsSection = false;

            int i = 0;
            // Lines are consumed two at a time, code then value. Any skip must advance i by a
            // multiple of 2 to keep this alignment.
            for (; i + 1 < lines.Length;)
            {
                string codeText = lines[i].Trim();
                string valueText = lines[i + 1].Trim();

                // A 102 "{ACAD_XDICTIONARY" pair and everything up to its matching 102 "}" pair is
                // dropped. If no closing pair exists, the skip runs to the end of the file.
                if (codeText == "102" &&
                    string.Equals(valueText, "{ACAD_XDICTIONARY", StringComparison.OrdinalIgnoreCase))
                {
                    i += 2;
                    for (; i + 1 < lines.Length; i += 2)
                    {
                        if (lines[i].Trim() == "102" && lines[i + 1].Trim() == "}")
                        {
                            i += 2;
                            break;
                        }
                    }
                    continue;
                }

                // [DXF 표준 OBJECTS 섹션 보정]
                // AutoCAD DXF 파서는 DICTIONARY 필수 필드(280, 281, 3/350)가 한 줄이라도 누락되면
                // ACAD_GROUP 하드 포인터를 읽지 못하여 오류를 냅니다.
                // OBJECTS 섹션은 항상 표준 2-레코드 형태로 교체하고 파일을 종료합니다.
                if (codeText == "0" &&
                    string.Equals(valueText, "SECTION", StringComparison.OrdinalIgnoreCase) &&
                    i + 3 < lines.Length &&
                    lines[i + 2].Trim() == "2" &&
                    string.Equals(lines[i + 3].Trim(), "OBJECTS", StringComparison.OrdinalIgnoreCase))
                {
                    // Reaching the OBJECTS section header ends the scan. This fixed section and
                    // EOF are appended, and every line after that header, including any later
                    // sections, is discarded.
                    string[] strictObjects =
                    {
                        "  0",
                        "SECTION",
                        "  2",
                        "OBJECTS",
                        "  0",
                        "DICTIONARY",
                        "  5",
                        "C",
                        "330",
                        "0",
                        "100",
                        "AcDbDictionary",
                        "280",
                        "0",
                        "281",
                        "1",
                        "  3",
                        "ACAD_GROUP",
                        "350",
                        "D",
                        "  0",
                        "DICTIONARY",
                        "  5",
                        "D",
                        "330",
                        "C",
                        "100",
                        "AcDbDictionary",
                        "280",
                        "0",
                        "281",
                        "1",
                        "  0",
                        "ENDSEC",
                        "  0",
                        "EOF"
                    };
                    cleaned.AddRange(strictObjects);
                    wroteCompatibleObjectsSection = true;
                    break;
                }

                // A code-0 pair starts a new entity, so all hatch tracking state resets here and
                // only a HATCH sets it again.
                if (codeText == "0")
                {
                    inHatchEntity = string.Equals(valueText, "HATCH", StringComparison.OrdinalIgnoreCase);
                    afterHatchSubclassMarker = false;
                    hasPolylineBoundaryPath = false;
                }
                else if (inHatchEntity && codeText == "100")
                {
                    // Boundary-path and 47/98 handling applies only after the AcDbHatch subclass
                    // marker of the current hatch.
                    afterHatchSubclassMarker = string.Equals(valueText, "AcDbHatch", StringComparison.OrdinalIgnoreCase);
                }
                else if (inHatchEntity && afterHatchSubclassMarker && codeText == "92")
                {
                    // Bit 2 (value 2) of the boundary path type flag marks a polyline path; for
                    // such paths the 47/98 pair is kept.
                    if (int.TryParse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int pathTypeFlags) &&
                        (pathTypeFlags & 2) != 0)
                    {
                        hasPolylineBoundaryPath = true;
                    }
                }
                else if (inHatchEntity && afterHatchSubclassMarker && codeText == "47" &&
                         i + 2 < lines.Length && lines[i + 2].Trim() == "98" &&
                         !hasPolylineBoundaryPath)
                {
                    // The 47 pair is dropped while the following 98 pair is kept. Once a polyline
                    // path is seen, every later 47 pair in that hatch is kept.
                    i += 2;
                    continue;
                }

                cleaned.Add(lines[i]);
                cleaned.Add(lines[i + 1]);
                i += 2;
            }

            // With an odd line count, the final unpaired line is kept unless the OBJECTS
            // replacement already ended the file.
            if (!wroteCompatibleObjectsSection && i < lines.Length && lines[i].Length > 0)
            {
                cleaned.Add(lines[i]);
            }

            // Lines are rejoined with CRLF and a trailing CRLF, whatever endings the input used.
            string normalized = string.Join("\r\n", cleaned) + "\r\n";
            File.WriteAllBytes(dxfFilePath, writerEncoding.GetBytes(normalized));
        }

        /// <summary>
        /// 현재 모니터에 렌더링되는 CadRenderEntities 킷 및 화면 표시 영역(Viewport Zoom 상태)을 병합하여
        /// 사용자 지정 로컬 경로에 고화질 고해상도 PDF 도면을 성공적으로 내보냅니다.
        /// </summary>
        public async Task ExportPlotToLocalPdfAsync(
            string localPdfPath,
            string originalFilePath,
            IReadOnlyList<CadRenderEntity> entities,
            HashSet<string> visibleLayers,
            CadBoundingBox2D plotBounds,
            bool useMonochromeCtb,
            bool showLineWeights,
            bool isA3Paper = true,
            bool isLandscape = true,
            double customScalePercent = 100.0,
            bool fitToPaper = true,
            string? plotStyleFileName = null,
            CancellationToken cancellationToken = default)
        {
            // The path check runs before any rendering and throws with its message when the target
            // is protected.
            if (SafeFileService.IsProtectedOriginalOrServerPath(localPdfPath, originalFilePath, out string guardMsg))
            {
                throw new InvalidOperationException(guardMsg);
            }

            await Task.Run(() =>
            {
                // 고해상도 인쇄 비트맵 픽셀 크기
                int landscapePixelW = isA3Paper ? 3508 : 2480;
                int landscapePixelH = isA3Paper ? 2480 : 1748;

                // Portrait swaps the landscape pixel sizes. For example, A4 portrait gives
                // 1748×2480 pixels on a 210×297 mm page.
                int pixelW = isLandscape ? landscapePixelW : landscapePixelH;
                int pixelH = isLandscape ? landscapePixelH : landscapePixelW;

                // Paper size in millimetres follows the same paper and orientation choice as the
                // pixel size, and it is also passed to the renderer.
                double paperWmm = isA3Paper ? (isLandscape ? 420.0 : 297.0) : (isLandscape ? 297.0 : 210.0);
                double paperHmm = isA3Paper ? (isLandscape ? 297.0 : 420.0) : (isLandscape ? 210.0 : 297.0);

                // 비트맵으로 고품질 도면 렌더링
                using (var bitmap = RenderPlotBitmap(entities, visibleLayers, plotBounds, pixelW, pixelH, useMonochromeCtb, showLineWeights, fitToPaper, customScalePercent, paperWmm, false, plotStyleFileName))
                using (var image = SkiaSharp.SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                {
                    // The bitmap is encoded to PNG bytes, which are then read back as an XImage
                    // from a read-only MemoryStream over the same array.
                    byte[] pngBytes = data.ToArray();

                    using (var doc = new PdfDocument())
                    {
                        doc.Info.Title = Path.GetFileNameWithoutExtension(localPdfPath);
                        doc.Info.Creator = "DwgViewer 2D CAD Plotter";

                        var page = doc.AddPage();
                        // Width and height are set explicitly after the orientation, so the page
                        // takes the millimetre sizes computed above.
                        page.Orientation = isLandscape ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
                        page.Width = XUnit.FromMillimeter(paperWmm);
                        page.Height = XUnit.FromMillimeter(paperHmm);

                        using (var gfx = XGraphics.FromPdfPage(page))
                        using (var ms = new MemoryStream(pngBytes, 0, pngBytes.Length, false, true))
                        using (var xImage = XImage.FromStream(ms))
                        {
                            // The image is stretched over the whole page from the origin, with no
                            // margin added here.
                            gfx.DrawImage(xImage, 0, 0, page.Width.Point, page.Height.Point);
                        }

                        // The document is passed to the compression helper before saving, and Save
                        // then writes the file to the chosen path.
                        DwgViewer.Engine.Common.SafeFileService.PreparePdfDocumentForStandardZlib(doc);
                        doc.Save(localPdfPath);
                    }
                }
            }, cancellationToken);
        }
    }
}
