/*
 * Turns multileaders into render polylines, arrowhead solids and text. It resolves entity colours,
 * ACI indices and line weights from the entity, its layer and an optional parent value. It also
 * writes edited render entities back to DWG/DXF files. When an original drawing can be read, it is
 * reparsed and matched to the UI entities by source handle: matched entities receive the live
 * edits, unmatched ones are removed and user-created ones are appended. Otherwise a fresh AC1015
 * document is built from the render entities. Layer state is pushed into the document before
 * entities are synced. RGB colours are mapped back to ACI indices by a nearest-colour search over
 * ResolveDisplayColor's palette.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using DwgViewer.Engine.Models;

namespace DwgViewer.Engine.Services
{
    /// <summary>
    /// 2D CAD Entity Model 기반 벡터 렌더링 엔진 서비스.
    /// </summary>
    public sealed partial class Cad2DEngineService
    {
        /// <summary>
        /// Every emitted entity shares the given layer, colour, ACI and weight. Each leader line
        /// becomes an open polyline that ends at its root's connection point, with an optional
        /// dogleg and an arrowhead at the line's first point. The text label follows as one Text
        /// entity.
        /// </summary>
        private static void FlattenMultiLeaderEntity(
            MultiLeader mleader,
            BlockTransform2D tf,
            string layerName,
            byte r, byte g, byte b,
            short aci,
            float lw,
            List<CadRenderEntity> outList)
        {
            MultiLeaderObjectContextData? contextData = mleader.ContextData;
            if (contextData == null)
            {
                return;
            }

            // A stored arrowhead size of 0.1 or less is replaced by 2.5 drawing units before
            // scaling. For example, a size of 0 becomes 2.5, then passes through tf.ApplyScale.
            double arrowLen = tf.ApplyScale(mleader.ArrowheadSize > 0.1 ? mleader.ArrowheadSize : 2.5);

            foreach (MultiLeaderObjectContextData.LeaderRoot root in contextData.LeaderRoots)
            {
                CadPoint2D rootPt = tf.Apply(root.ConnectionPoint.X, root.ConnectionPoint.Y);
                // The root's own landing distance wins when it is above 0.01; otherwise the
                // leader-level distance is used. Either way the value is scaled into render units.
                double landingDist = tf.ApplyScale(root.LandingDistance > 0.01 ? root.LandingDistance : mleader.LandingDistance);
                // Only a clearly negative X direction sends the dogleg left; zero or positive X
                // sends it right. Example: root at (10,5), landing 4, direction X -1 gives a
                // dogleg end at (6,5).
                double dirSign = root.Direction.X < -0.0001 ? -1.0 : 1.0;
                CadPoint2D doglegEnd = new CadPoint2D(rootPt.X + (dirSign * landingDist), rootPt.Y);

                foreach (MultiLeaderObjectContextData.LeaderLine line in root.Lines)
                {
                    List<CadPoint2D> lpts = line.Points.Select(p => tf.Apply(p.X, p.Y)).ToList();
                    // The connection point is appended unless the last vertex already lies within
                    // 0.001 of it. An empty point list therefore still ends up with one vertex
                    // here, so lpts[^1] below is always valid.
                    if (lpts.Count == 0 || lpts[^1].DistanceTo(rootPt) > 0.001)
                    {
                        lpts.Add(rootPt);
                    }

                    // The dogleg is a horizontal segment added only when doglegs are enabled and
                    // the scaled landing distance exceeds 0.001. A coincident end point is not
                    // duplicated.
                    if (mleader.EnableDogleg && landingDist > 0.001)
                    {
                        if (lpts[^1].DistanceTo(doglegEnd) > 0.001)
                        {
                            lpts.Add(doglegEnd);
                        }
                    }

                    // A line that reduces to a single vertex (no points and no dogleg) emits
                    // nothing, not even an arrowhead.
                    if (lpts.Count >= 2)
                    {
                        CadRenderEntity lineEnt = new CadRenderEntity
                        {
                            Kind = CadEntityKind.Polyline,
                            LayerName = layerName,
                            ColorR = r,
                            ColorG = g,
                            ColorB = b,
                            AciColorIndex = aci,
                            LineWeightMm = lw,
                            Vertices = lpts,
                            IsClosed = false
                        };
                        lineEnt.RecomputeBounds();
                        outList.Add(lineEnt);

                        // The arrow tip sits on the first leader vertex, and its base is built
                        // back along the segment toward the second vertex.
                        AppendArrowheadSolid(lpts[0], lpts[1], arrowLen, layerName, r, g, b, aci, lw, outList);
                    }
                }
            }

            // Text is emitted only when the context reports text contents and the raw label is not
            // blank.
            if (contextData.HasTextContents && !string.IsNullOrWhiteSpace(contextData.TextLabel))
            {
                (string baseFont, double baseObliqueDeg, bool baseBold) = ResolveTextStyleFontAndFlags(mleader.TextStyle);
                // Inline MText codes in the label override the text style's font, width factor,
                // oblique angle, bold flag and height.
                ExtractMTextInlineStyle(contextData.TextLabel, out string? inlineFont, out double? inlineWidthFactor, out double? inlineObliqueDeg, out bool? inlineIsBold, out double? inlineHeight);
                string mTextFont = !string.IsNullOrWhiteSpace(inlineFont) ? inlineFont! : baseFont;
                // The label is cleaned after the font is chosen because cleaning receives the
                // chosen font. A label that cleans down to whitespace produces no entity.
                string cleanLabel = CleanAutoCadText(contextData.TextLabel, mTextFont);
                if (!string.IsNullOrWhiteSpace(cleanLabel))
                {
                    CadPoint2D insPt = tf.Apply(contextData.TextLocation.X, contextData.TextLocation.Y);
                    // Height precedence is: an inline height above 0.4, then the context height
                    // above 0.1, then 3.0.
                    double textH = inlineHeight.HasValue && inlineHeight.Value > 0.4 ? inlineHeight.Value : (contextData.TextHeight > 0.1 ? contextData.TextHeight : 3.0);
                    // The scaled height is floored at 1.0 render unit.
                    double mappedH = Math.Max(1.0, tf.ApplyScale(textH));
                    // TextRotation is in radians; it is converted to degrees before the transform
                    // adjusts it.
                    double deg = tf.ApplyTextAngleDeg(contextData.TextRotation * 180.0 / Math.PI);

                    // Horizontal code 0 and vertical code 2 are the values that
                    // CreateAcadTextEntityFromRenderEntity maps to Left and Middle when this text
                    // is written back.
                    CadRenderEntity txtEnt = new CadRenderEntity
                    {
                        Kind = CadEntityKind.Text,
                        LayerName = layerName,
                        ColorR = r,
                        ColorG = g,
                        ColorB = b,
                        AciColorIndex = aci,
                        LineWeightMm = lw,
                        TextValue = cleanLabel,
                        TextHeight = mappedH,
                        TextRotationDeg = deg,
                        TextPosition = insPt,
                        TextStyleName = mleader.TextStyle?.Name ?? "Standard",
                        TextFontFile = IsGdtFontName(mTextFont) ? "romans.shx" : mTextFont,
                        TextBigFontFile = mleader.TextStyle?.BigFontFilename ?? "",
                        TextWidthFactor = (float)Math.Clamp(inlineWidthFactor ?? (mleader.TextStyle?.Width > 0.05 ? mleader.TextStyle.Width : 1.0), 0.25, 3.0),
                        TextObliqueDeg = (float)Math.Clamp(inlineObliqueDeg ?? baseObliqueDeg, -45.0, 45.0),
                        TextIsBold = inlineIsBold ?? baseBold,
                        TextHorizAlign = 0,
                        TextVertAlign = 2
                    };
                    txtEnt.RecomputeBounds();
                    outList.Add(txtEnt);
                }
            }
        }

        /// <summary>
        /// 화살표 촉(Arrowhead) 렌더 엔티티 생성.
        /// </summary>
        private static void AppendArrowheadSolid(
            CadPoint2D tip,
            CadPoint2D tail,
            double arrowLen,
            string layerName,
            byte r, byte g, byte b,
            short aci,
            float lw,
            List<CadRenderEntity> outList,
            bool isHollow = false)
        {
            // The direction runs from the tip toward the tail. Points closer than 1e-6 give no
            // usable direction, so no arrow is produced.
            double dx = tail.X - tip.X;
            double dy = tail.Y - tip.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6)
            {
                return;
            }

            double ux = dx / len;
            double uy = dy / len;
            // (px, py) is the unit direction rotated 90 degrees counter-clockwise and spreads the
            // arrow's base sideways.
            double px = -uy;
            double py = ux;

            // The base half-width is 18% of the length, so the base is 0.36 times the length.
            // Example: tip (0,0), tail (10,0), length 2.5 gives p2 = (2.5, 0.45) and p3 = (2.5,
            // -0.45).
            double halfW = arrowLen * 0.18;
            CadPoint2D p2 = new CadPoint2D(tip.X + ux * arrowLen + px * halfW, tip.Y + uy * arrowLen + py * halfW);
            CadPoint2D p3 = new CadPoint2D(tip.X + ux * arrowLen - px * halfW, tip.Y + uy * arrowLen - py * halfW);

            // The arrow is a closed triangle. Hollow arrows become an outline polyline; all others
            // become a filled Solid.
            CadRenderEntity arrow = new CadRenderEntity
            {
                Kind = isHollow ? CadEntityKind.Polyline : CadEntityKind.Solid,
                LayerName = layerName,
                ColorR = r,
                ColorG = g,
                ColorB = b,
                AciColorIndex = aci,
                LineWeightMm = lw,
                Vertices = new List<CadPoint2D> { tip, p2, p3 },
                IsClosed = true
            };
            arrow.RecomputeBounds();
            outList.Add(arrow);
        }

        /// <summary>ByLayer(256), ByBlock(0) 지원하는 안전한 엔티티 색상 결정자.</summary>
        private static short ResolveEntityAciIndex(Color color, CadLayerItem layer, short? parentAci)
        {
            // Precedence: ByLayer takes the layer's index, and ByBlock takes the parent index when
            // one is supplied. Anything else keeps its own index only when it is in 1..255. A
            // ByBlock colour with no parent falls through to that range check.
            if (color.IsByLayer)
            {
                return layer.AciColorIndex;
            }

            if (color.IsByBlock && parentAci.HasValue)
            {
                return parentAci.Value;
            }

            short idx = color.Index;
            if (idx < 1 || idx > 255)
            {
                return layer.AciColorIndex;
            }

            return color.Index;
        }

        /// <summary>
        /// Follows the same ByLayer/ByBlock precedence as ResolveEntityAciIndex. Unlike that
        /// method, every remaining colour goes through ResolveDisplayColor's RGB and dark-colour
        /// normalisation, with no index range check.
        /// </summary>
        private static (byte R, byte G, byte B) ResolveEntityColor(Color color, CadLayerItem layer, (byte R, byte G, byte B)? parentColor)
        {
            if (color.IsByLayer)
            {
                return (layer.ColorR, layer.ColorG, layer.ColorB);
            }

            if (color.IsByBlock && parentColor.HasValue)
            {
                return parentColor.Value;
            }
            
            return ResolveDisplayColor(color, layer);
        }

        /// <summary>
        /// With a null layer, a ByLayer colour is not resolved to layer RGB and falls through to
        /// the colour's own RGB values.
        /// </summary>
        private static (byte R, byte G, byte B) ResolveDisplayColor(Color color, CadLayerItem? fallbackLayer = null)
        {
            if (color.IsByLayer && fallbackLayer is not null)
            {
                return (fallbackLayer.ColorR, fallbackLayer.ColorG, fallbackLayer.ColorB);
            }

            byte r = color.R;
            byte g = color.G;
            byte b = color.B;

            // AutoCAD line/text ACI 7 means white/black depending on viewer background.
            // Normalize ACI 7 and black-like values to the light display color.
            if (color.Index == 7 || (r < 35 && g < 35 && b < 35))
            {
                return (241, 245, 249);
            }

            return (r, g, b);
        }

        private static float ResolveEntityLineWeight(LineWeightType lw, float layerDefault)
        {
            // Codes -4 through -1 all take the layer default. Every other code, zero included,
            // goes through the millimetre conversion.
            int code = (int)lw;
            if (code >= -4 && code <= -1)
            {
                return layerDefault;
            }

            return ResolveLineWeightMm(lw, layerDefault);
        }

        private static float ResolveLineWeightMm(LineWeightType lw, float fallback)
        {
            int raw = (int)lw;
            // The raw code divided by 100 gives millimetres, clamped to 0.09..2.11. Example: 50
            // gives 0.5 mm, and 5 gives 0.05, which clamps to 0.09. Zero, negative and oversized
            // codes return the fallback.
            if (raw > 0 && raw <= 211)
            {
                return Math.Clamp(raw / 100f, 0.09f, 2.11f);
            }

            return fallback;
        }

        /// <summary>
        /// Writes the render entities and layers to localSavePath. The format follows the save
        /// path's extension, and the original drawing is reused when possible. All parsing and
        /// writing runs on a background task.
        /// </summary>
        public async Task SaveToLocalCadFileAsync(
            string localSavePath,
            string originalFilePath,
            IReadOnlyList<CadLayerItem> layers,
            IReadOnlyList<CadRenderEntity> entities,
            CancellationToken cancellationToken = default,
            bool allowOverwriteLocalOriginal = false)
        {
            // The path check runs before any file is read. A refusal surfaces as
            // InvalidOperationException carrying the reason text.
            if (DwgViewer.Engine.Common.SafeFileService.IsProtectedOriginalOrServerPath(localSavePath, originalFilePath, out string protectionReason, allowOverwriteLocalOriginal))
            {
                throw new InvalidOperationException(protectionReason);
            }

            // Overwriting the original is recognised only when it is explicitly allowed and both
            // full paths match, ignoring case. Only that case uses the temp file and backup below.
            bool isOverwriteOriginal = allowOverwriteLocalOriginal && !string.IsNullOrWhiteSpace(originalFilePath)
                && string.Equals(Path.GetFullPath(localSavePath), Path.GetFullPath(originalFilePath), StringComparison.OrdinalIgnoreCase);
            // Reusing the original needs an existing original file and at least one entity with a
            // nonzero source handle. Without a handled entity, nothing could be matched, so a new
            // document is built instead.
            bool canSyncFromOriginal = !string.IsNullOrWhiteSpace(originalFilePath) && File.Exists(originalFilePath) && entities.Any(e => e.SourceAcadHandle != 0);

            // The original's bytes are read asynchronously before the background task starts. The
            // parse inside works from this in-memory copy.
            byte[]? origRawBytes = canSyncFromOriginal ? await DwgViewer.Engine.Common.SafeFileService.ReadAllBytesReadOnlyAsync(originalFilePath!, cancellationToken) : null;
            string origExt = canSyncFromOriginal ? Path.GetExtension(originalFilePath).ToLowerInvariant() : string.Empty;

            await Task.Run(() =>
            {
                CadDocument doc;
                // The original is also reparsed only when its bytes are non-empty and its
                // extension is .dwg or .dxf. Any other extension takes the new-document path.
                if (canSyncFromOriginal && origRawBytes is { Length: > 0 } && (origExt == ".dwg" || origExt == ".dxf"))
                {
                    // 원본 CAD의 헤더/블록/테이블 보존 재기록
                    using var ms = new MemoryStream(origRawBytes, writable: false);
                    doc = origExt == ".dwg" ? DwgReader.Read(ms) : DxfReader.Read(ms);

                    // Layers are synced before entities so that existing and newly created layers
                    // exist when the entities are updated or appended.
                    SyncUiLayersToCadDocument(doc, layers);

                    // 1) 기존 원본 핸들 매핑 엔티티 Live Collection Sync
                    Dictionary<ulong, CadRenderEntity> handleMap = new Dictionary<ulong, CadRenderEntity>();
                    List<CadRenderEntity> newUserEnts = new List<CadRenderEntity>();
                    foreach (CadRenderEntity ent in entities)
                    {
                        // Entities from the drawing are keyed by handle, and a later duplicate
                        // handle replaces an earlier one. User-created entities and entities with
                        // handle 0 are all treated as new and appended.
                        if (!ent.IsUserCreated && ent.SourceAcadHandle != 0)
                        {
                            handleMap[ent.SourceAcadHandle] = ent;
                        }
                        else
                        {
                            newUserEnts.Add(ent);
                        }
                    }

                    CadObjectCollection<Entity> targetEntities = doc.Entities;
                    // When model space is empty, the Paper_Space block record holding the most
                    // entities is synced instead. If no such record exists, the empty model-space
                    // collection stays the target.
                    if (!doc.Entities.Any())
                    {
                        BlockRecord? altBr = doc.BlockRecords.Where(br => br.Name.Contains("Paper_Space", StringComparison.OrdinalIgnoreCase))
                                                             .OrderByDescending(br => br.Entities.Count)
                                                             .FirstOrDefault();
                        if (altBr != null)
                        {
                            targetEntities = altBr.Entities;
                        }
                    }

                    List<Entity> removedEntities = new List<Entity>();
                    // A snapshot is iterated so the collection is not modified during the loop.
                    // Entities whose handle is 0 or absent from the UI map are removed.
                    foreach (Entity existingEnt in targetEntities.ToList())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (existingEnt.Handle != 0 && handleMap.TryGetValue(existingEnt.Handle, out CadRenderEntity? uiEnt))
                        {
                            SyncLiveModificationsToAcadEntity(existingEnt, uiEnt, doc);
                        }
                        else
                        {
                            removedEntities.Add(existingEnt);
                        }
                    }

                    // Removal happens only after the loop has finished walking the snapshot.
                    foreach (Entity removed in removedEntities)
                    {
                        targetEntities.Remove(removed);
                    }

                    // New entities are appended after removals, so they are never matched or
                    // removed by the handle pass.
                    foreach (CadRenderEntity uEnt in newUserEnts)
                    {
                        AppendLiveRenderEntityToCollection(uEnt, targetEntities, doc);
                    }
                }
                else
                {
                    // 원본 미존재 시 메모리 모델 직접 구성
                    doc = new CadDocument(ACadVersion.AC1015);
                    doc.Header.Version = ACadVersion.AC1015;

                    SyncUiLayersToCadDocument(doc, layers);

                    foreach (CadRenderEntity uEnt in entities)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        AppendLiveRenderEntityToCollection(uEnt, doc.Entities, doc);
                    }
                }

                // The save path's extension selects the writer. A path with no extension is
                // written as DWG.
                string ext = Path.GetExtension(localSavePath).ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(ext))
                {
                    ext = ".dwg";
                }

                // When overwriting the original, the file is first written beside it. Example:
                // plan.dwg is written first as ~plan.kmjsave.dwg in the same folder.
                string tempPath = isOverwriteOriginal
                    ? Path.Combine(Path.GetDirectoryName(localSavePath) ?? string.Empty, "~" + Path.GetFileNameWithoutExtension(localSavePath) + ".kmjsave" + ext)
                    : localSavePath;

                try
                {
                    WriteCadDocumentToFile(doc, tempPath, ext);
                    // The existing file is copied to a .bak sibling before the temp file replaces
                    // it.
                    if (isOverwriteOriginal)
                    {
                        if (File.Exists(localSavePath))
                        {
                            File.Copy(localSavePath, localSavePath + ".bak", overwrite: true);
                        }

                        File.Move(tempPath, localSavePath, overwrite: true);
                    }
                }
                catch
                {
                    // The target is replaced only by the final move, so a failed write or copy
                    // leaves it in place. Only the temp file is deleted, and the error is
                    // rethrown.
                    if (isOverwriteOriginal && File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { }
                    }
                    throw;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Writes only the entities that belong to sheetBounds. When the original is readable, it
        /// edits a reparse of the original in place. Otherwise it delegates to
        /// SaveToLocalCadFileAsync with a filtered list.
        /// </summary>
        public async Task ExportSheetRegionToLocalCadFileAsync(
            string localSavePath,
            string originalFilePath,
            CadBoundingBox2D sheetBounds,
            IReadOnlyList<CadLayerItem> currentLayers,
            IReadOnlyList<CadRenderEntity> currentEntities,
            PartMasterItem? partMeta = null,
            CancellationToken cancellationToken = default)
        {
            // Overwriting the original is never allowed here, regardless of path.
            if (DwgViewer.Engine.Common.SafeFileService.IsProtectedOriginalOrServerPath(localSavePath, originalFilePath, out string protectionReason, false))
            {
                throw new InvalidOperationException(protectionReason);
            }

            // 로컬 원본 CAD/DXF 구조를 읽어들여 편집 내용을 주입한 뒤 시트 영역만 저장.
            List<CadRenderEntity> sheetOverlapEntities;
            Dictionary<ulong, CadRenderEntity>? originalRefs = null;
            // Original reference entities are looked up by the original's full path. When none are
            // registered, an empty map is used, so no handled entity counts as on the sheet.
            if (!string.IsNullOrWhiteSpace(originalFilePath)) _originalMasterReference.TryGetValue(Path.GetFullPath(originalFilePath), out originalRefs);
            originalRefs ??= new Dictionary<ulong, CadRenderEntity>();
            if (!string.IsNullOrWhiteSpace(originalFilePath) && File.Exists(originalFilePath))
            {
                byte[] rawBytes = await DwgViewer.Engine.Common.SafeFileService.ReadAllBytesReadOnlyAsync(originalFilePath, cancellationToken);
                string srcExt = Path.GetExtension(originalFilePath).ToLowerInvariant();

                await Task.Run(() =>
                {
                    CadDocument doc;
                    using (var ms = new MemoryStream(rawBytes, writable: false))
                    {
                        doc = srcExt == ".dwg" ? DwgReader.Read(ms) : DxfReader.Read(ms);
                    }

                    SyncUiLayersToCadDocument(doc, currentLayers);

                    Dictionary<ulong, CadRenderEntity> handleMap = new Dictionary<ulong, CadRenderEntity>();
                    HashSet<ulong> handleOverlaps = new HashSet<ulong>();
                    List<CadRenderEntity> userCreatedEnts = new List<CadRenderEntity>();

                    foreach (CadRenderEntity ent in currentEntities)
                    {
                        // User entities are judged by their current bounds, but drawing entities
                        // by their original reference bounds. A drawing entity without a reference
                        // is neither synced nor kept.
                        if (ent.IsUserCreated)
                        {
                            // User-created entities are kept only when their current bounds
                            // overlap the sheet.
                            if (ent.Bounds.Intersects(sheetBounds))
                            {
                                userCreatedEnts.Add(ent);
                            }
                        }
                        else if (originalRefs.TryGetValue(ent.SourceAcadHandle, out CadRenderEntity? origRef))
                        {
                            handleMap[ent.SourceAcadHandle] = ent;
                            if (origRef.Bounds.Intersects(sheetBounds))
                            {
                                handleOverlaps.Add(ent.SourceAcadHandle);
                            }
                        }
                    }

                    CadObjectCollection<Entity> targetEntities = doc.Entities;
                    if (!doc.Entities.Any())
                    {
                        BlockRecord? altBr = doc.BlockRecords.Where(br => br.Name.Contains("Paper_Space", StringComparison.OrdinalIgnoreCase))
                                                             .OrderByDescending(br => br.Entities.Count)
                                                             .FirstOrDefault();
                        if (altBr != null)
                        {
                            targetEntities = altBr.Entities;
                        }
                    }

                    List<Entity> removedEntities = new List<Entity>();
                    foreach (Entity existingEnt in targetEntities.ToList())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Entities with handle 0 are left untouched. Entities whose original
                        // bounds lie off the sheet (or that the user deleted) are removed; the
                        // rest get the live edits, so only the sheet's entities are written.
                        if (existingEnt.Handle != 0)
                        {
                            bool overlapsInUi = handleOverlaps.Contains(existingEnt.Handle);
                            bool existsInUi = handleMap.ContainsKey(existingEnt.Handle);

                            // An entity is kept only if its original bounds overlapped the sheet.
                            // Such an entity is always also in handleMap, since both sets are
                            // filled together, so it receives the live edits.
                            if (!overlapsInUi)
                            {
                                removedEntities.Add(existingEnt);
                            }
                            else if (existsInUi)
                            {
                                CadRenderEntity uiEnt = handleMap[existingEnt.Handle];
                                cancellationToken.ThrowIfCancellationRequested();
                                SyncLiveModificationsToAcadEntity(existingEnt, uiEnt, doc);
                            }
                        }
                    }

                    foreach (Entity removed in removedEntities)
                    {
                        targetEntities.Remove(removed);
                    }

                    foreach (CadRenderEntity uEnt in userCreatedEnts)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        AppendLiveRenderEntityToCollection(uEnt, targetEntities, doc);
                    }

                    // The format follows the save path's extension, with .dwg used when there is
                    // none. The file is written directly, with no temp file or backup.
                    string ext = Path.GetExtension(localSavePath).ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(ext))
                    {
                        ext = ".dwg";
                    }

                    WriteCadDocumentToFile(doc, localSavePath, ext);
                }, cancellationToken);
                // Returning here keeps the fallback below from also running.
                return;
            }

            // With no readable original, the sheet subset is entities with handle 0 plus
            // referenced entities whose original bounds overlap the sheet. Handled entities
            // missing from this drawing's loaded references are excluded.
            sheetOverlapEntities = currentEntities
                .Where(e => e.SourceAcadHandle == 0 || (originalRefs.TryGetValue(e.SourceAcadHandle, out CadRenderEntity? origRef) && origRef.Bounds.Intersects(sheetBounds)))
                .ToList();

            // At this point the original does not exist or its path is blank.
            // SaveToLocalCadFileAsync therefore builds a new AC1015 document from the filtered
            // list.
            await SaveToLocalCadFileAsync(localSavePath, originalFilePath, currentLayers, sheetOverlapEntities, cancellationToken, allowOverwriteLocalOriginal: false);
        }

        /// <summary>
        /// 매핑 색상(RGB 렌더링 색상값)과 가장 유사한 ACI 인덱스 ACadSharp.Color 객체를 반환합니다.
        /// </summary>
        private static Color ResolveAcadIndexColor(short preferredAci, byte r, byte g, byte b)
        {
            // The preferred index is kept when its display colour is within 8 on every channel of
            // the requested RGB.
            if (preferredAci >= 1 && preferredAci <= 255)
            {
                (byte aciR, byte aciG, byte aciB) = ResolveDisplayColor(new Color(preferredAci), null);
                if (Math.Abs(aciR - r) <= 8 && Math.Abs(aciG - g) <= 8 && Math.Abs(aciB - b) <= 8)
                {
                    return new Color(preferredAci);
                }

                // ACI 7 is also kept for any requested colour whose channels are all 220 or more.
                if (preferredAci == 7 && r >= 220 && g >= 220 && b >= 220)
                {
                    return new Color(7);
                }
            }

            // 화이트/라이트 그레이 보존
            if (r >= 224 && g >= 228 && b >= 235 && Math.Abs(r - g) <= 18 && Math.Abs(g - b) <= 18)
            {
                return new Color(7);
            }

            const short minAci = 1;
            const short maxAci = 255;

            short bestAci = 7;
            int minDistSq = int.MaxValue;

            // Searches every index from 1 to 255 for the smallest squared RGB distance between its
            // display colour and the request. A strict comparison means ties keep the lowest
            // index, and an exact match stops the search early.
            for (short i = minAci; i <= maxAci; i++)
            {
                (byte tr, byte tg, byte tb) = ResolveDisplayColor(new Color(i), null);

                int dr = tr - r;
                int dg = tg - g;
                int db = tb - b;
                int distSq = (dr * dr) + (dg * dg) + (db * db);

                if (distSq < minDistSq)
                {
                    minDistSq = distSq;
                    bestAci = i;
                    if (distSq == 0)
                    {
                        break;
                    }
                }
            }
            return new Color(bestAci);
        }

        /// <summary>
        /// UI 도면 레이어 리스트(편집/OFF/색상 포함 라이브 모디피케이션)를 대상 Acad CadDocument에 동기화 적용합니다.
        /// </summary>
        private static void SyncUiLayersToCadDocument(CadDocument doc, IReadOnlyList<CadLayerItem> currentLayers)
        {
            // Only layers named in the UI list are touched; other document layers keep their
            // state. A blank UI name is treated as layer "0".
            foreach (CadLayerItem uiLayer in currentLayers)
            {
                string layerName = string.IsNullOrWhiteSpace(uiLayer.Name) ? "0" : uiLayer.Name;
                if (doc.Layers.TryGetValue(layerName, out Layer? dxfLayer))
                {
                    // Visibility is always copied, but the colour is rewritten only on a mismatch.
                    dxfLayer.IsOn = uiLayer.IsVisible;
                    (byte dR, byte dG, byte dB) = ResolveDisplayColor(dxfLayer.Color, null);
                    // A mismatch is a difference above 3 on any channel. A layer index outside
                    // 1..255 also counts, and so gets replaced by a palette index.
                    bool colorMismatch = Math.Abs(dR - uiLayer.ColorR) > 3 || Math.Abs(dG - uiLayer.ColorG) > 3 || Math.Abs(dB - uiLayer.ColorB) > 3;
                    if (!colorMismatch && (dxfLayer.Color.Index < 1 || dxfLayer.Color.Index > 255))
                    {
                        colorMismatch = true;
                    }

                    if (colorMismatch)
                    {
                        dxfLayer.Color = ResolveAcadIndexColor(uiLayer.AciColorIndex, uiLayer.ColorR, uiLayer.ColorG, uiLayer.ColorB);
                    }
                }
                else
                {
                    // Layers missing from the document are created with the UI visibility and the
                    // nearest ACI colour.
                    Layer newLayer = new Layer(layerName)
                    {
                        IsOn = uiLayer.IsVisible,
                        Color = ResolveAcadIndexColor(uiLayer.AciColorIndex, uiLayer.ColorR, uiLayer.ColorG, uiLayer.ColorB)
                    };
                    doc.Layers.Add(newLayer);
                }
            }
        }

        /// <summary>
        /// 렌더 엔티티의 텍스트 정보를 ACadSharp TextEntity로 변환합니다.
        /// </summary>
        private static ACadSharp.Entities.TextEntity CreateAcadTextEntityFromRenderEntity(CadRenderEntity uEnt, Layer targetLayer, Color uCol, CadDocument doc)
        {
            // Newlines become spaces so the value stays on one line. Height is floored at 0.5 and
            // width factor clamped to 0.25..3.
            string safeVal = uEnt.TextValue.Replace("\n", " ");
            double textHeight = Math.Max(0.5, uEnt.TextHeight);
            double widthFactor = Math.Clamp(uEnt.TextWidthFactor, 0.25f, 3.0f);
            double rotationRad = uEnt.TextRotationDeg * Math.PI / 180.0;

            ACadSharp.Entities.TextEntity dxfTxt = new ACadSharp.Entities.TextEntity
            {
                Layer = targetLayer,
                Color = uCol,
                Value = safeVal,
                Height = textHeight,
                WidthFactor = widthFactor,
                ObliqueAngle = (double)uEnt.TextObliqueDeg * Math.PI / 180.0,
                Rotation = rotationRad
            };

            // The style is set only when the document has a style of that name; otherwise the
            // entity keeps its default style.
            if (!string.IsNullOrWhiteSpace(uEnt.TextStyleName) && doc.TextStyles != null)
            {
                if (doc.TextStyles.TryGetValue(uEnt.TextStyleName, out var textStyle))
                {
                    dxfTxt.Style = textStyle;
                }
            }

            // 원본 Text 정렬(AlignmentPoint) 보존
            if (uEnt.TextHorizAlign != 0 || uEnt.TextVertAlign != 0)
            {
                // Codes 1/2 map to Middle with a Baseline vertical alignment. All other non-zero
                // combinations use the two switches below.
                if (uEnt.TextHorizAlign == 1 && uEnt.TextVertAlign == 2)
                {
                    // 정중앙(Middle) 기준 표기
                    dxfTxt.HorizontalAlignment = ACadSharp.Entities.TextHorizontalAlignment.Middle;
                    dxfTxt.VerticalAlignment = ACadSharp.Entities.TextVerticalAlignmentType.Baseline;
                }
                else
                {
                    dxfTxt.HorizontalAlignment = uEnt.TextHorizAlign switch
                    {
                        1 => ACadSharp.Entities.TextHorizontalAlignment.Center,
                        2 => ACadSharp.Entities.TextHorizontalAlignment.Right,
                        _ => ACadSharp.Entities.TextHorizontalAlignment.Left
                    };

                    dxfTxt.VerticalAlignment = uEnt.TextVertAlign switch
                    {
                        1 => ACadSharp.Entities.TextVerticalAlignmentType.Bottom,
                        2 => ACadSharp.Entities.TextVerticalAlignmentType.Middle,
                        3 => ACadSharp.Entities.TextVerticalAlignmentType.Top,
                        _ => ACadSharp.Entities.TextVerticalAlignmentType.Baseline
                    };
                }

                // TextPosition becomes the alignment point. InsertPoint is estimated from it by
                // shifting back along the text's width and height.
                dxfTxt.AlignmentPoint = new XYZ(uEnt.TextPosition.X, uEnt.TextPosition.Y, 0.0);

                // AlignmentPoint 기준으로 정렬 및 회전을 반영하여 InsertPoint를 보정
                double estWidth = EstimateCleanedTextWidth(safeVal, textHeight, widthFactor);
                // Example: estimated width 20, height 4, horizontal 2, vertical 3 give an offset
                // of (-20,-4). At 0 degrees the insert point is the position plus (-20,-4); at 90
                // degrees the rotated offset is (4,-20).
                double adjX = uEnt.TextHorizAlign switch
                {
                    1 => -(estWidth * 0.5), // Center
                    2 => -estWidth,         // Right
                    _ => 0.0               // Left
                };
                double adjY = uEnt.TextVertAlign switch
                {
                    2 => -(textHeight * 0.5), // Middle
                    3 => -textHeight,         // Top
                    _ => 0.0               // Bottom / Baseline
                };

                double cosD = Math.Cos(rotationRad);
                double sinD = Math.Sin(rotationRad);
                double rotatedDx = (adjX * cosD) - (adjY * sinD);
                double rotatedDy = (adjX * sinD) + (adjY * cosD);

                dxfTxt.InsertPoint = new XYZ(uEnt.TextPosition.X + rotatedDx, uEnt.TextPosition.Y + rotatedDy, 0.0);
            }
            else
            {
                // With both codes 0, the position is used directly as the left-baseline insert
                // point and no alignment point is set.
                dxfTxt.InsertPoint = new XYZ(uEnt.TextPosition.X, uEnt.TextPosition.Y, 0.0);
            }

            return dxfTxt;
        }
    }
}
