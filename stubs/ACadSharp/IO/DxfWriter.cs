// Stand-in for the ACadSharp package: writes a CadDocument as ASCII DXF (R2000 layout).
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO
{
    public class DxfWriter : IDisposable
    {
        private const ulong RootDictionary = 0xC, GroupDictionary = 0xD;

        private readonly Stream _stream;
        private readonly CadDocument _doc;
        private TextWriter _w = TextWriter.Null;
        private HashSet<ulong> _handles = new();

        public DxfWriter(Stream stream, CadDocument document, bool binary = false)
        {
            // Asking for binary output throws here, unlike ACadSharp, which has a binary DXF
            // writer and uses it when binary is true.
            if (binary) throw new NotSupportedException("This stand-in for ACadSharp writes ASCII DXF only.");
            _stream = stream;
            _doc = document;
        }

        public void Write()
        {
            _doc.EnsureDefaults();
            CollectReferences();
            (_handles, ulong seed) = HandleAssigner.Assign(_doc);

            Encoding encoding = _doc.Header.Version >= ACadVersion.AC1021
                ? new UTF8Encoding(false)
                : DxfText.EncodingFor(_doc.Header.CodePage, escapeUnmapped: true);
            using (_w = new StreamWriter(_stream, encoding, 1 << 16, leaveOpen: true) { NewLine = "\r\n" })
            {
                WriteHeader(seed);
                // The CLASSES section is always written empty here, whereas ACadSharp writes the
                // document's DXF class list into it.
                W(0, "SECTION"); W(2, "CLASSES"); W(0, "ENDSEC");
                WriteTables();
                WriteBlocks();
                WriteEntities();
                // OBJECTS holds only a root dictionary and an empty ACAD_GROUP dictionary here,
                // while ACadSharp writes the document's non-graphical objects, such as its layouts
                // and dictionaries, into this section.
                W(0, "SECTION"); W(2, "OBJECTS");
                W(0, "DICTIONARY"); H(5, RootDictionary); W(330, "0"); W(100, "AcDbDictionary"); W(281, 1); W(3, "ACAD_GROUP"); H(350, GroupDictionary);
                W(0, "DICTIONARY"); H(5, GroupDictionary); H(330, RootDictionary); W(100, "AcDbDictionary"); W(281, 1);
                W(0, "ENDSEC");
                W(0, "EOF");
            }
        }

        public void Dispose() => _stream.Flush();

        // ---- output primitives ----------------------------------------------------------------

        private void W(int code, string value)
        {
            _w.WriteLine(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
            _w.WriteLine(value.Replace("\r\n", "^J").Replace("\n", "^J").Replace("\r", string.Empty));
        }

        private void W(int code, int value) => W(code, value.ToString(CultureInfo.InvariantCulture));

        private void W(int code, double value)
        {
            string s = value.ToString("R", CultureInfo.InvariantCulture);
            W(code, s.Contains('.') || s.Contains('E') ? s : s + ".0");
        }

        private void Deg(int code, double radians) => W(code, Math.Round(radians * 180.0 / Math.PI, 10));

        private void H(int code, ulong handle) => W(code, handle.ToString("X", CultureInfo.InvariantCulture));

        private void P(int code, XYZ p) { W(code, p.X); W(code + 10, p.Y); W(code + 20, p.Z); }

        private void P(int code, XY p) { W(code, p.X); W(code + 10, p.Y); }

        /// <summary>Writes kept pairs; references to objects that are not written (OBJECTS, removed records) are left out.</summary>
        private void Pairs(IEnumerable<DxfPair> pairs)
        {
            foreach (DxfPair p in pairs)
            {
                bool reference = p.Code is >= 320 and <= 369 or 390 or 480 or 481;
                ulong h = reference && ulong.TryParse(p.Value.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong r) ? r : 0;
                if (reference && !_handles.Contains(h)) continue;
                W(p.Code, p.Value);
            }
        }

        private void XData(CadObject o)
        {
            foreach (var (app, data) in o.ExtendedData)
            {
                W(1001, app.Name);
                foreach (ExtendedDataRecord r in data.Records)
                {
                    switch (r)
                    {
                        case ExtendedDataBinaryChunk bin: W(r.Code, Convert.ToHexString(bin.Value)); break;
                        case ExtendedDataHandle hd: H(r.Code, hd.Value); break;
                        case ExtendedDataCoordinate c: P(r.Code, c.Value); break;
                        case ExtendedDataReal d: W(r.Code, d.Value); break;
                        case ExtendedDataInteger16 i16: W(r.Code, i16.Value); break;
                        case ExtendedDataInteger32 i32: W(r.Code, i32.Value); break;
                        default: W(r.Code, r.RawValue.ToString() ?? string.Empty); break;
                    }
                }
            }
        }

        // ---- preparation ----------------------------------------------------------------------

        /// <summary>Adds table entries and blocks that entities refer to but the tables lack (e.g. entities cloned from another document).</summary>
        private void CollectReferences()
        {
            void Layer(Layer? l)
            {
                if (l == null) return;
                if (!_doc.Layers.Contains(l.Name)) _doc.Layers.Add(l);
                LineType(l.LineType);
            }
            void LineType(LineType? lt)
            {
                if (lt != null && !_doc.LineTypes.Contains(lt.Name)) _doc.LineTypes.Add(lt);
            }
            void Style(TextStyle? s)
            {
                if (s != null && !_doc.TextStyles.Contains(s.Name)) _doc.TextStyles.Add(s);
            }
            void DimStyle(DimensionStyle? ds)
            {
                if (ds == null) return;
                if (!_doc.DimensionStyles.Contains(ds.Name)) _doc.DimensionStyles.Add(ds);
                Style(ds.Style);
                Block(ds.DimArrow1);
                Block(ds.DimArrow2);
                Block(ds.LeaderArrow);
            }
            void Block(BlockRecord? br)
            {
                if (br == null || _doc.BlockRecords.Contains(br.Name)) return;
                _doc.BlockRecords.Add(br);
                foreach (Entity e in br.Entities) Entity(e);
            }
            void Apps(CadObject o)
            {
                foreach (var kv in o.ExtendedData)
                {
                    if (!_doc.AppIds.Contains(kv.Key.Name)) _doc.AppIds.Add(kv.Key);
                }
            }
            void Entity(Entity e)
            {
                Layer(e.Layer);
                LineType(e.LineType);
                Apps(e);
                switch (e)
                {
                    case AttributeBase a: Style(a.Style); Style(a.MText?.Style); break;
                    case TextEntity t: Style(t.Style); break;
                    case MText m: Style(m.Style); break;
                    case MultiLeader ml: Style(ml.TextStyle); break;
                    case Dimension d: DimStyle(d.Style); Block(d.Block); break;
                    case Leader l: DimStyle(l.Style); break;
                    case Insert ins:
                        Block(ins.Block);
                        foreach (AttributeEntity a in ins.Attributes) Entity(a);
                        break;
                    case Polyline2D p2: foreach (Vertex v in p2.Vertices) Layer(v.Layer); break;
                    case Polyline3D p3: foreach (Vertex v in p3.Vertices) Layer(v.Layer); break;
                }
            }

            foreach (BlockRecord br in _doc.BlockRecords.ToList())
            {
                Apps(br);
                foreach (Entity e in br.Entities.ToList()) Entity(e);
            }
            foreach (Layer l in _doc.Layers.ToList()) { LineType(l.LineType); Apps(l); }
            foreach (DimensionStyle ds in _doc.DimensionStyles.ToList()) { DimStyle(ds); Apps(ds); }
            foreach (TextStyle s in _doc.TextStyles) Apps(s);
            foreach (LineType lt in _doc.LineTypes.ToList()) Apps(lt);
        }

        // ---- sections -------------------------------------------------------------------------

        private void WriteHeader(ulong seed)
        {
            var h = _doc.Header;
            W(0, "SECTION"); W(2, "HEADER");
            // Only these few variables are written explicitly, plus any pairs kept from reading
            // when the version is not below the one read; ACadSharp's header writer emits its own
            // broad set of header variables taken from the document's header.
            W(9, "$ACADVER"); W(1, h.Version.ToString());
            W(9, "$DWGCODEPAGE"); W(3, h.CodePage);
            W(9, "$HANDSEED"); H(5, seed);
            W(9, "$TILEMODE"); W(70, h.ShowModelSpace ? 1 : 0);
            W(9, "$PSTYLEMODE"); W(290, h.PlotStyleMode);
            W(9, "$EXTNAMES"); W(290, h.ExtendedNames ? 1 : 0);
            if (h.Version >= h.ReadVersion)
            {
                foreach (var (name, values) in h.OtherVariables)
                {
                    W(9, name);
                    Pairs(values);
                }
            }
            W(0, "ENDSEC");
        }

        private void WriteTables()
        {
            W(0, "SECTION"); W(2, "TABLES");
            Raw("VPORT", "AcDbViewportTableRecord");
            Table("LTYPE", _doc.LineTypes, "AcDbLinetypeTableRecord", lt =>
            {
                W(70, lt.StandardFlags);
                if (lt.Extra.Count == 0) { W(3, string.Empty); W(72, 65); W(73, 0); W(40, 0.0); }
                Pairs(lt.Extra);
            });
            Table("LAYER", _doc.Layers, "AcDbLayerTableRecord", l =>
            {
                W(70, l.StandardFlags);
                short index = l.Color.ApproxIndex();
                if (index <= 0 || index >= 256) index = 7;
                W(62, l.IsOn ? index : -index);
                if (l.Color.IsTrueColor && _doc.Header.Version >= ACadVersion.AC1018) W(420, l.Color.TrueColor);
                W(6, l.LineType?.Name ?? "Continuous");
                W(370, (short)l.LineWeight);
                Pairs(l.Extra);
            });
            Table("STYLE", _doc.TextStyles, "AcDbTextStyleTableRecord", s =>
            {
                W(70, s.StandardFlags);
                W(40, s.Height);
                W(41, s.Width);
                Deg(50, s.ObliqueAngle);
                if (s.Extra.Count == 0) { W(71, 0); W(42, s.Height > 0 ? s.Height : 2.5); }
                Pairs(s.Extra);
                W(3, s.Filename);
                W(4, s.BigFontFilename);
            });
            Raw("VIEW", "AcDbViewTableRecord");
            Raw("UCS", "AcDbUCSTableRecord");
            Table("APPID", _doc.AppIds, "AcDbRegAppTableRecord", a =>
            {
                W(70, a.StandardFlags);
                Pairs(a.Extra);
            });
            Table("DIMSTYLE", _doc.DimensionStyles, "AcDbDimStyleTableRecord", d =>
            {
                W(70, d.StandardFlags);
                W(40, d.ScaleFactor);
                W(41, d.ArrowSize);
                W(42, d.ExtensionLineOffset);
                W(44, d.ExtensionLineExtension);
                W(140, d.TextHeight);
                W(144, d.LinearScaleFactor);
                W(176, d.DimensionLineColor.ApproxIndex());
                W(178, d.TextColor.ApproxIndex());
                W(271, d.DecimalPlaces);
                Pairs(d.Extra);
                if (d.Style != null && _doc.TextStyles.TryGetValue(d.Style.Name, out TextStyle s)) H(340, s.Handle);
                BlockRef(341, d.LeaderArrow);
                BlockRef(343, d.DimArrow1);
                BlockRef(344, d.DimArrow2);
            });
            Table("BLOCK_RECORD", _doc.BlockRecords, "AcDbBlockTableRecord", b =>
            {
                if (b.Extra.Count == 0) W(70, 0);
                Pairs(b.Extra);
            });
            W(0, "ENDSEC");
        }

        private void BlockRef(int code, BlockRecord? br)
        {
            if (br != null && _doc.BlockRecords.TryGetValue(br.Name, out BlockRecord own)) H(code, own.Handle);
        }

        private void Table<T>(string name, Table<T> table, string marker, Action<T> body) where T : TableEntry
        {
            W(0, "TABLE"); W(2, name); H(5, table.Handle); W(330, "0"); W(100, "AcDbSymbolTable"); W(70, table.Count);
            if (name == "DIMSTYLE") W(100, "AcDbDimStyleTable");
            foreach (T entry in table)
            {
                W(0, name);
                H(name == "DIMSTYLE" ? 105 : 5, entry.Handle);
                H(330, table.Handle);
                W(100, "AcDbSymbolTableRecord");
                W(100, marker);
                W(2, entry.Name);
                body(entry);
                XData(entry);
            }
            W(0, "ENDTAB");
        }

        private void Raw(string name, string marker)
        {
            RawTable? table = _doc.RawTables.FirstOrDefault(t => t.Name == name);
            if (table == null) return;
            W(0, "TABLE"); W(2, name); H(5, table.Handle); W(330, "0"); W(100, "AcDbSymbolTable"); W(70, table.Records.Count);
            foreach (RawRecord r in table.Records)
            {
                W(0, name); H(5, r.Handle); H(330, table.Handle);
                W(100, "AcDbSymbolTableRecord"); W(100, marker);
                Pairs(r.Pairs);
            }
            W(0, "ENDTAB");
        }

        private static bool IsPaper(BlockRecord br) => br.Name.StartsWith(BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase);

        private static bool IsLayout(BlockRecord br) =>
            br.Name.Equals(BlockRecord.ModelSpaceName, StringComparison.OrdinalIgnoreCase) || br.Name.Equals(BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase);

        private void WriteBlocks()
        {
            W(0, "SECTION"); W(2, "BLOCKS");
            foreach (BlockRecord br in _doc.BlockRecords)
            {
                bool paper = IsPaper(br);
                short flags = br.BlockFlags;
                if (br.Name.StartsWith('*') && !IsLayout(br) && !paper) flags |= 1;
                W(0, "BLOCK"); H(5, br.BlockHandle); H(330, br.Handle); W(100, "AcDbEntity");
                if (paper) W(67, 1);
                W(8, "0"); W(100, "AcDbBlockBegin"); W(2, br.Name); W(70, flags); P(10, br.BasePoint); W(3, br.Name);
                if (!br.BlockExtra.Any(p => p.Code == 1)) W(1, string.Empty);
                Pairs(br.BlockExtra);
                if (!IsLayout(br))
                {
                    foreach (Entity e in br.Entities) WriteEntity(e, br.Handle, paper);
                }
                W(0, "ENDBLK"); H(5, br.EndBlockHandle); H(330, br.Handle); W(100, "AcDbEntity");
                if (paper) W(67, 1);
                W(8, "0"); W(100, "AcDbBlockEnd");
            }
            W(0, "ENDSEC");
        }

        private void WriteEntities()
        {
            W(0, "SECTION"); W(2, "ENTITIES");
            BlockRecord model = _doc.BlockRecords[BlockRecord.ModelSpaceName];
            BlockRecord paper = _doc.BlockRecords[BlockRecord.PaperSpaceName];
            foreach (Entity e in model.Entities) WriteEntity(e, model.Handle, false);
            foreach (Entity e in paper.Entities) WriteEntity(e, paper.Handle, true);
            W(0, "ENDSEC");
        }

        // ---- entities -------------------------------------------------------------------------

        private void Common(Entity e, string name, ulong owner, bool paper)
        {
            W(0, name); H(5, e.Handle); H(330, owner); W(100, "AcDbEntity");
            if (paper) W(67, 1);
            W(8, e.Layer?.Name ?? "0");
            if (e.LineType != null && !e.LineType.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) W(6, e.LineType.Name);
            if (!e.Color.IsByLayer)
            {
                W(62, e.Color.ApproxIndex());
                if (e.Color.IsTrueColor && _doc.Header.Version >= ACadVersion.AC1018) W(420, e.Color.TrueColor);
            }
            if (e.LineWeight != LineWeightType.ByLayer) W(370, (short)e.LineWeight);
            if (e.IsInvisible) W(60, 1);
            Pairs(e.Extra.Where(p => p.Sub == "AcDbEntity"));
        }

        private void WriteEntity(Entity e, ulong owner, bool paper)
        {
            Common(e, e.ObjectName, owner, paper);
            var written = new List<string> { "AcDbEntity" };
            void Sub(string marker) { W(100, marker); written.Add(marker); }
            void Kept(string marker) => Pairs(e.Extra.Where(p => p.Sub == marker));

            switch (e)
            {
                case Line l:
                    Sub("AcDbLine"); P(10, l.StartPoint); P(11, l.EndPoint); Kept("AcDbLine");
                    break;
                case Circle c:
                    Sub("AcDbCircle"); P(10, c.Center); W(40, c.Radius); Kept("AcDbCircle"); P(210, c.Normal);
                    if (c is Arc a) { Sub("AcDbArc"); Deg(50, a.StartAngle); Deg(51, a.EndAngle); Kept("AcDbArc"); }
                    break;
                case Point pt:
                    Sub("AcDbPoint"); P(10, pt.Location); Kept("AcDbPoint");
                    break;
                case Ellipse el:
                    Sub("AcDbEllipse"); P(10, el.Center); P(11, el.MajorAxisEndPoint); P(210, el.Normal);
                    W(40, el.RadiusRatio); W(41, el.StartParameter); W(42, el.EndParameter); Kept("AcDbEllipse");
                    break;
                case Solid s:
                    Sub("AcDbTrace"); P(10, s.FirstCorner); P(11, s.SecondCorner); P(12, s.ThirdCorner); P(13, s.FourthCorner);
                    Kept("AcDbTrace"); P(210, s.Normal);
                    break;
                case Spline sp:
                    Sub("AcDbSpline"); P(210, sp.Normal); W(70, sp.Flags); W(71, sp.Degree);
                    W(72, sp.Knots.Count); W(73, sp.ControlPoints.Count); W(74, sp.FitPoints.Count);
                    Kept("AcDbSpline");
                    foreach (double k in sp.Knots) W(40, k);
                    foreach (double wt in sp.Weights) W(41, wt);
                    foreach (XYZ p in sp.ControlPoints) P(10, p);
                    foreach (XYZ p in sp.FitPoints) P(11, p);
                    break;
                case LwPolyline pl:
                    Sub("AcDbPolyline"); W(90, pl.Vertices.Count); W(70, pl.Flags);
                    if (pl.ConstantWidth != 0) W(43, pl.ConstantWidth);
                    if (pl.Elevation != 0) W(38, pl.Elevation);
                    foreach (LwPolyline.Vertex v in pl.Vertices)
                    {
                        P(10, v.Location);
                        if (v.StartWidth != 0 || v.EndWidth != 0) { W(40, v.StartWidth); W(41, v.EndWidth); }
                        if (v.Bulge != 0) W(42, v.Bulge);
                    }
                    Kept("AcDbPolyline"); P(210, pl.Normal);
                    break;
                case Polyline2D or Polyline3D:
                    string plMarker = e is Polyline3D ? "AcDb3dPolyline" : "AcDb2dPolyline";
                    Sub(plMarker); W(66, 1);
                    if (!e.Extra.Any(p => p.Code == 10)) { W(10, 0.0); W(20, 0.0); W(30, 0.0); }
                    Kept(plMarker);
                    W(70, e is Polyline3D p3 ? p3.Flags | 8 : ((Polyline2D)e).Flags);
                    break;
                case TextEntity t:
                    Sub("AcDbText"); P(10, t.InsertPoint); W(40, t.Height); W(1, t.Value); Deg(50, t.Rotation); W(41, t.WidthFactor); Deg(51, t.ObliqueAngle);
                    W(7, t.Style?.Name ?? "Standard");
                    if (t.HorizontalAlignment != TextHorizontalAlignment.Left) W(72, (short)t.HorizontalAlignment);
                    if (t.HorizontalAlignment != TextHorizontalAlignment.Left || t.VerticalAlignment != TextVerticalAlignmentType.Baseline) P(11, t.AlignmentPoint);
                    Kept("AcDbText"); P(210, t.Normal);
                    if (t is AttributeBase ab)
                    {
                        string marker = t is AttributeDefinition ? "AcDbAttributeDefinition" : "AcDbAttribute";
                        Sub(marker);
                        if (t is AttributeDefinition ad) W(3, ad.Prompt);
                        W(2, ab.Tag); W(70, ab.AttributeFlags);
                        if (t.VerticalAlignment != TextVerticalAlignmentType.Baseline) W(74, (short)t.VerticalAlignment);
                        Kept(marker);
                    }
                    else
                    {
                        Sub("AcDbText");
                        if (t.VerticalAlignment != TextVerticalAlignmentType.Baseline) W(73, (short)t.VerticalAlignment);
                    }
                    break;
                case MText m:
                    Sub("AcDbMText"); P(10, m.InsertPoint); W(40, m.Height); W(41, m.RectangleWidth); W(71, (short)m.AttachmentPoint);
                    string text = m.Value.Replace("\r\n", "\\P").Replace("\n", "\\P");
                    for (; text.Length > 250; text = text.Substring(250)) W(3, text.Substring(0, 250));
                    W(1, text);
                    W(7, m.Style?.Name ?? "Standard"); P(210, m.Normal); P(11, new XYZ(Math.Cos(m.Rotation), Math.Sin(m.Rotation), 0));
                    Kept("AcDbMText");
                    break;
                case Insert ins:
                    Sub("AcDbBlockReference");
                    if (ins.Attributes.Count > 0) W(66, 1);
                    W(2, ins.Block?.Name ?? string.Empty); P(10, ins.InsertPoint);
                    W(41, ins.XScale); W(42, ins.YScale); W(43, ins.ZScale); Deg(50, ins.Rotation);
                    Kept("AcDbBlockReference");
                    break;
                case Dimension d:
                    Sub("AcDbDimension");
                    W(2, d.Block?.Name ?? string.Empty); P(10, d.DefinitionPoint); P(11, d.TextMiddlePoint);
                    if (d.InsertionPoint.X != 0 || d.InsertionPoint.Y != 0 || d.InsertionPoint.Z != 0) P(12, d.InsertionPoint);
                    W(70, d.Flags);
                    if (d.Text.Length > 0) W(1, d.Text);
                    W(3, d.Style?.Name ?? "Standard");
                    if (d.Measurement != 0) W(42, d.Measurement);
                    Kept("AcDbDimension");
                    break;
                case Leader ld:
                    Sub("AcDbLeader"); W(3, ld.Style?.Name ?? "Standard");
                    W(71, ld.ArrowHeadEnabled ? 1 : 0); W(72, ld.PathType); W(73, (short)ld.CreationType);
                    W(74, ld.HookLineDirection); W(75, ld.HasHookline ? 1 : 0); W(40, ld.TextHeight); W(41, ld.TextWidth);
                    W(76, ld.Vertices.Count);
                    foreach (XYZ v in ld.Vertices) P(10, v);
                    if (ld.AssociatedAnnotation != null && _handles.Contains(ld.AssociatedAnnotation.Handle)) H(340, ld.AssociatedAnnotation.Handle);
                    Kept("AcDbLeader");
                    break;
                case Hatch h:
                    WriteHatch(h);
                    written.Add("AcDbHatch");
                    break;
            }

            Pairs(e.Extra.Where(p => !written.Contains(p.Sub)));
            XData(e);

            switch (e)
            {
                case Insert ins when ins.Attributes.Count > 0:
                    foreach (AttributeEntity a in ins.Attributes) WriteEntity(a, e.Handle, paper);
                    Seqend(ins.Attributes.SeqendHandle, e, paper);
                    break;
                case Polyline2D p2: Vertices(p2, p2.Vertices, "AcDb2dVertex", 0, paper); break;
                case Polyline3D p3: Vertices(p3, p3.Vertices, "AcDb3dPolylineVertex", 32, paper); break;
            }
        }

        private void Vertices<T>(Polyline<T> pl, SeqendCollection<T> vertices, string marker, int flags, bool paper) where T : Vertex
        {
            foreach (T v in vertices)
            {
                Common(v, "VERTEX", pl.Handle, paper);
                W(100, "AcDbVertex"); W(100, marker);
                P(10, v.Location);
                if (v.Bulge != 0) W(42, v.Bulge);
                W(70, (ushort)v.Flags | flags);
                Pairs(v.Extra.Where(p => p.Sub != "AcDbEntity"));
                XData(v);
            }
            Seqend(vertices.SeqendHandle, pl, paper);
        }

        private void Seqend(ulong handle, Entity owner, bool paper)
        {
            W(0, "SEQEND"); H(5, handle); H(330, owner.Handle); W(100, "AcDbEntity");
            if (paper) W(67, 1);
            W(8, owner.Layer?.Name ?? "0");
        }

        private void WriteHatch(Hatch h)
        {
            W(100, "AcDbHatch");
            P(10, new XYZ(0, 0, h.Elevation)); P(210, h.Normal);
            W(2, h.Pattern.Name); W(70, h.IsSolid ? 1 : 0); W(71, 0);
            W(91, h.Paths.Count);
            foreach (Hatch.BoundaryPath path in h.Paths)
            {
                var poly = path.Edges.OfType<Hatch.BoundaryPath.Polyline>().FirstOrDefault();
                int flags = poly != null ? path.Flags | 2 : path.Flags & ~2;
                W(92, flags);
                if (poly != null)
                {
                    bool bulges = poly.HasBulge || poly.Vertices.Any(v => v.Z != 0);
                    W(72, bulges ? 1 : 0); W(73, poly.IsClosed ? 1 : 0); W(93, poly.Vertices.Count);
                    foreach (XYZ v in poly.Vertices)
                    {
                        W(10, v.X); W(20, v.Y);
                        if (bulges) W(42, v.Z);
                    }
                }
                else
                {
                    W(93, path.Edges.Count);
                    foreach (Hatch.BoundaryPath.Edge edge in path.Edges) WriteHatchEdge(edge);
                }
                W(97, 0);
            }
            W(75, h.Style); W(76, h.PatternType);
            if (!h.IsSolid)
            {
                Deg(52, h.PatternAngle); W(41, h.PatternScale); W(77, h.IsDouble ? 1 : 0);
                W(78, h.Pattern.Lines.Count);
                foreach (HatchPattern.Line line in h.Pattern.Lines)
                {
                    Deg(53, line.Angle);
                    W(43, line.BasePoint.X); W(44, line.BasePoint.Y);
                    W(45, line.Offset.X); W(46, line.Offset.Y);
                    W(79, line.DashLengths.Count);
                    foreach (double dash in line.DashLengths) W(49, dash);
                }
            }
            W(47, 1.0);
            W(98, h.SeedPoints.Count);
            foreach (XY s in h.SeedPoints) P(10, s);
            Pairs(h.Extra.Where(p => p.Sub == "AcDbHatch"));
        }

        private void WriteHatchEdge(Hatch.BoundaryPath.Edge edge)
        {
            switch (edge)
            {
                case Hatch.BoundaryPath.Line l:
                    W(72, 1); P(10, l.Start); P(11, l.End);
                    break;
                case Hatch.BoundaryPath.Arc a:
                    W(72, 2); P(10, a.Center); W(40, a.Radius); Deg(50, a.StartAngle); Deg(51, a.EndAngle); W(73, a.CounterClockWise ? 1 : 0);
                    break;
                case Hatch.BoundaryPath.Ellipse el:
                    W(72, 3); P(10, el.Center); P(11, el.MajorAxisEndPoint); W(40, el.MinorToMajorRatio);
                    Deg(50, el.StartAngle); Deg(51, el.EndAngle); W(73, el.CounterClockWise ? 1 : 0);
                    break;
                case Hatch.BoundaryPath.Spline sp:
                    W(72, 4); W(94, sp.Degree); W(73, sp.Rational ? 1 : 0); W(74, sp.Periodic ? 1 : 0);
                    W(95, sp.Knots.Count); W(96, sp.ControlPoints.Count);
                    foreach (double k in sp.Knots) W(40, k);
                    foreach (XYZ c in sp.ControlPoints)
                    {
                        W(10, c.X); W(20, c.Y);
                        if (sp.Rational) W(42, c.Z);
                    }
                    if (_doc.Header.Version >= ACadVersion.AC1024)
                    {
                        W(97, sp.FitPoints.Count);
                        foreach (XY f in sp.FitPoints) P(11, f);
                        if (sp.StartTangent is XY st) P(12, st);
                        if (sp.EndTangent is XY et) P(13, et);
                    }
                    break;
            }
        }
    }

    /// <summary>Gives every object a handle: handles read are kept, new or clashing ones get fresh ones.</summary>
    internal static class HandleAssigner
    {
        public static (HashSet<ulong> Used, ulong Next) Assign(CadDocument doc)
        {
            // C and D stay free for the root dictionaries of the OBJECTS section.
            var used = new HashSet<ulong> { 0, 0xC, 0xD };
            var pending = new List<Action<ulong>>();

            void Slot(ulong h, Action<ulong> set)
            {
                if (h == 0 || !used.Add(h)) pending.Add(set);
            }
            void Obj(CadObject o) => Slot(o.Handle, h => o.Handle = h);
            void Table<T>(Tables.Collections.Table<T> t) where T : TableEntry
            {
                Obj(t);
                foreach (T entry in t) Obj(entry);
            }
            void Ent(Entity e)
            {
                Obj(e);
                if (e is Insert ins && ins.Attributes.Count > 0)
                {
                    foreach (AttributeEntity a in ins.Attributes) Obj(a);
                    Slot(ins.Attributes.SeqendHandle, h => ins.Attributes.SeqendHandle = h);
                }
                else if (e is Polyline2D p2)
                {
                    foreach (Vertex v in p2.Vertices) Obj(v);
                    Slot(p2.Vertices.SeqendHandle, h => p2.Vertices.SeqendHandle = h);
                }
                else if (e is Polyline3D p3)
                {
                    foreach (Vertex v in p3.Vertices) Obj(v);
                    Slot(p3.Vertices.SeqendHandle, h => p3.Vertices.SeqendHandle = h);
                }
            }

            foreach (RawTable raw in doc.RawTables)
            {
                Slot(raw.Handle, h => raw.Handle = h);
                foreach (RawRecord r in raw.Records) Slot(r.Handle, h => r.Handle = h);
            }
            Table(doc.LineTypes);
            Table(doc.Layers);
            Table(doc.TextStyles);
            Table(doc.AppIds);
            Table(doc.DimensionStyles);
            Table(doc.BlockRecords);
            foreach (BlockRecord br in doc.BlockRecords)
            {
                Slot(br.BlockHandle, h => br.BlockHandle = h);
                Slot(br.EndBlockHandle, h => br.EndBlockHandle = h);
                foreach (Entity e in br.Entities) Ent(e);
            }

            ulong next = used.Max() + 1;
            foreach (Action<ulong> set in pending)
            {
                used.Add(next);
                set(next++);
            }
            return (used, next);
        }
    }

    /// <summary>Code pages and colours as DXF spells them.</summary>
    internal static class DxfText
    {
        static DxfText() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        /// <summary>$DWGCODEPAGE name (ANSI_949, DOS932, ...) to an encoding; unknown names fall back to 1252.</summary>
        public static Encoding EncodingFor(string codePage, bool escapeUnmapped = false)
        {
            string name = codePage.Trim().ToUpperInvariant();
            string digits = new string(name.Where(char.IsDigit).ToArray());
            int cp = name switch
            {
                _ when name.StartsWith("ANSI_") || name.StartsWith("DOS") => int.TryParse(digits, out int n) ? n : 1252,
                "KSC5601" or "KCS5601" => 949,
                "GB2312" => 936,
                "BIG5" => 950,
                _ => 1252,
            };
            try
            {
                return escapeUnmapped
                    ? Encoding.GetEncoding(cp, new UnicodeEscapeFallback(), DecoderFallback.ReplacementFallback)
                    : Encoding.GetEncoding(cp);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                return escapeUnmapped
                    ? Encoding.GetEncoding(1252, new UnicodeEscapeFallback(), DecoderFallback.ReplacementFallback)
                    : Encoding.GetEncoding(1252);
            }
        }

        public static Color TrueColor(int rgb) => new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        /// <summary>Characters the code page lacks are written as \U+XXXX, as CAD programs do.</summary>
        private sealed class UnicodeEscapeFallback : EncoderFallback
        {
            public override int MaxCharCount => 7;

            public override EncoderFallbackBuffer CreateFallbackBuffer() => new Buffer();

            private sealed class Buffer : EncoderFallbackBuffer
            {
                private string _text = string.Empty;
                private int _index;

                public override int Remaining => _text.Length - _index;

                public override bool Fallback(char charUnknown, int index)
                {
                    _text = $"\\U+{(int)charUnknown:X4}";
                    _index = 0;
                    return true;
                }

                public override bool Fallback(char charUnknownHigh, char charUnknownLow, int index)
                {
                    _text = "?";
                    _index = 0;
                    return true;
                }

                public override char GetNextChar() => _index < _text.Length ? _text[_index++] : '\0';

                public override bool MovePrevious()
                {
                    if (_index == 0) return false;
                    _index--;
                    return true;
                }
            }
        }
    }
}
