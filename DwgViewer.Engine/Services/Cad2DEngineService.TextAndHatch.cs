/*
 * Cleans DWG text and flattens hatch, ellipse and spline geometry into render data for the 2D
 * engine, all through static helpers with no shared state. CleanAutoCadText runs ordered regex
 * passes over MTEXT and control codes, using IsGdtFontName and TranslateGdtChar to turn GD&T font
 * letters into symbols, and ends with NormalizeUnderlineAndBraces. FlattenHatchEntity samples each
 * boundary path into a point loop, using AppendBulgeArcPoints and SampleEllipsePoints for curved
 * edges. It then emits one solid polygon per loop, or hands every loop to AppendClippedHatchLines
 * to cut parallel fill lines. EstimateCleanedTextWidth measures text in the form CleanAutoCadText
 * returns, with \S stacks and \L/\l markers still in it.
 */
using System.Globalization;
using DwgViewer.Engine.Models;
using ACadSharp.Entities;

namespace DwgViewer.Engine.Services;

public sealed partial class Cad2DEngineService
{
    /// <summary>
    /// Maps a title-block attribute tag to a field of the part record, for use when the tag has no
    /// value. English tags are compared whole, ignoring case, while Korean keywords match as
    /// substrings. Tests run in order and the first hit wins. A tag that matches nothing, or is
    /// blank, yields an empty string. meta is dereferenced directly, so it must not be null.
    /// </summary>
    private static string ResolveTitleBlockFallbackFromPartMeta(string tag, DwgViewer.Engine.Models.PartMasterItem meta)
    {
        if (string.IsNullOrWhiteSpace(tag)) return string.Empty;
        var t = tag.Trim();
        if (t.Equals("DrawingTitle", StringComparison.OrdinalIgnoreCase) || t.Contains("품명")) return meta.PartName;
        // A drawing-number tag falls back to PartNo when DrawingNo is blank.
        if (t.Equals("DrawingNo", StringComparison.OrdinalIgnoreCase) || t.Contains("도번") || t.Contains("품번")) return string.IsNullOrWhiteSpace(meta.DrawingNo) ? meta.PartNo : meta.DrawingNo;
        if (t.Equals("Material_U", StringComparison.OrdinalIgnoreCase) || t.Equals("Material", StringComparison.OrdinalIgnoreCase) || t.Contains("재질")) return meta.Material;
        if (t.Equals("HeatTreatment", StringComparison.OrdinalIgnoreCase) || t.Contains("열처리")) return meta.HeatTreatment;
        if (t.Equals("Finish", StringComparison.OrdinalIgnoreCase) || t.Contains("후처리") || t.Contains("표면")) return meta.Finish;
        if (t.Equals("Weight", StringComparison.OrdinalIgnoreCase) || t.Contains("중량")) return meta.Weight;
        if (t.Equals("DesignedBy", StringComparison.OrdinalIgnoreCase) || t.Contains("설계")) return meta.DesignedBy;
        if (t.Equals("CheckedBy", StringComparison.OrdinalIgnoreCase) || t.Contains("검도")) return meta.CheckedBy;
        if (t.Equals("ApprovedBy", StringComparison.OrdinalIgnoreCase) || t.Contains("승인")) return meta.ApprovedBy;
        // A null revision number becomes an empty string rather than "null".
        if (t.Contains("리비전") || t.Equals("Rev", StringComparison.OrdinalIgnoreCase)) return meta.RevisionNo?.ToString() ?? "";
        return string.Empty;
    }

    /// <summary>
    /// Looks for a leader-specific scale in the leader's extended data. That value is a 16-bit
    /// integer record holding 40, followed by a double above 0.05. The first such pair found in any
    /// application's records wins. Otherwise the style's ScaleFactor is used when it is above 0.1,
    /// and anything else gives 1.0.
    /// </summary>
    private static double ResolveLeaderDimScale(Leader leader)
    {
        if (leader.ExtendedData != null)
        {
            foreach (var appData in leader.ExtendedData)
            {
                var recs = appData.Value.Records;
                // The r + 1 bound guarantees the record after the code record exists before it is
                // read.
                for (var r = 0; r + 1 < recs.Count; ++r)
                {
                    if (recs[r] is ACadSharp.XData.ExtendedDataInteger16 code && code.Value == 40)
                    {
                        var raw = recs[r + 1].RawValue;
                        if (raw is double sf && sf > 0.05) return sf;
                    }
                }
            }
        }
        // A null Style makes the lifted comparison false, so the result falls to 1.0.
        return leader.Style?.ScaleFactor > 0.1 ? leader.Style.ScaleFactor : 1.0;
    }

    /// <summary>
    /// Drops any directory and extension before comparing, so "fonts/amgdt.shx" counts as AMGDT.
    /// Exact base names and the listed prefixes match without regard to case.
    /// </summary>
    private static bool IsGdtFontName(string? fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName)) return false;
        var baseName = Path.GetFileNameWithoutExtension(fontName).Trim();
        return baseName.Equals("AIGDT", StringComparison.OrdinalIgnoreCase)
            || baseName.Equals("AMGDT", StringComparison.OrdinalIgnoreCase)
            || baseName.Equals("GDT", StringComparison.OrdinalIgnoreCase)
            || baseName.StartsWith("AIGDT_", StringComparison.OrdinalIgnoreCase)
            || baseName.StartsWith("AMGDT_", StringComparison.OrdinalIgnoreCase)
            || baseName.StartsWith("gdt___", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>GD&amp;T 폰트(AIGDT/AMGDT/GDT…) ASCII codes as Unicode symbols.</summary>
    private static string TranslateGdtChar(char c) => c switch
    {
        'n' => "\u00D8", // Ø Diameter
        'x' => "\u21A7", // ↧ Depth
        'v' => "\u2334", // ⌴ Counterbore
        'w' => "\u2335", // ⌵ Countersink
        'u' => "\u23E4", // ⏤ Straightness
        'j' => "\u2316", // ⌖ Position
        'b' => "\u22A5", // ⊥ Perpendicular
        'f' => "\u2225", // ∥ Parallel
        'r' => "\u25CE", // ◎ Concentric
        _ => c.ToString()
    };

    /// <summary>
    /// Reads inline overrides from raw MTEXT: font face, bold and italic flags, oblique angle,
    /// height and width factor. Each output stays empty or null when its code is absent, so callers
    /// can tell "no override" from an explicit value.
    /// </summary>
    private static void ExtractMTextInlineStyle(
        string raw,
        out string inlineFont,
        out double? inlineWidthFactor,
        out double? inlineObliqueDeg,
        out bool? inlineIsBold,
        out double? inlineHeight)
    {
        inlineFont = string.Empty;
        inlineWidthFactor = null;
        inlineObliqueDeg = null;
        inlineIsBold = null;
        inlineHeight = null;
        if (string.IsNullOrWhiteSpace(raw)) return;

        // Matches \fFace|flags; groups. GD&T faces are skipped, so a symbol font never becomes the
        // text font. The loop stops at the first other face.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(raw, @"\\[fF]([^;|]+)(\|[^;]*)?;"))
        {
            var face = m.Groups[1].Value.Trim();
            var suffix = m.Groups[2].Value;
            if (IsGdtFontName(face)) continue;
            if (string.IsNullOrEmpty(inlineFont)) inlineFont = face;
            // An |i1 italic flag is taken as a 15° oblique, and |i0 as an explicit 0°.
            if (suffix.Contains("|i1", StringComparison.OrdinalIgnoreCase)) inlineObliqueDeg = 15.0;
            else if (suffix.Contains("|i0", StringComparison.OrdinalIgnoreCase)) inlineObliqueDeg = 0.0;
            if (suffix.Contains("|b1", StringComparison.OrdinalIgnoreCase)) inlineIsBold = true;
            else if (suffix.Contains("|b0", StringComparison.OrdinalIgnoreCase)) inlineIsBold = false;
            break; // use the first non-GD&T \f...; (declaration order)
        }
        // Runs after the font loop, so an explicit \Q angle overrides the oblique set from an
        // italic flag.
        var qm = System.Text.RegularExpressions.Regex.Match(raw, @"\\[Qq](-?[0-9.]+);");
        if (qm.Success && double.TryParse(qm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var oqm)) inlineObliqueDeg = oqm;
        // The height counts only when \H comes before any visible character, with nothing but
        // whitespace, braces or other codes ahead of it. So "{\fArial;\H2.5;ABC" gives 2.5, while
        // "AB\H3;C" gives nothing. Relative forms such as "\H0.7x;" fail the pattern, and heights
        // of 0.4 or less are ignored.
        var hm = System.Text.RegularExpressions.Regex.Match(raw, @"^(?:\s|\{|\\[A-Za-z][^;]*;)*\\[Hh]([0-9.]+);");
        if (hm.Success && double.TryParse(hm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var hv) && hv > 0.4) inlineHeight = hv;
        // Only the first uppercase \W anywhere in the string is read, and factors of 0.05 or less
        // are dropped.
        var wm = System.Text.RegularExpressions.Regex.Match(raw, @"\\W([0-9.]+);");
        if (wm.Success && double.TryParse(wm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fv) && fv > 0.05) inlineWidthFactor = fv;
    }

    /// <summary>
    /// Turns raw TEXT or MTEXT content into display text. The order matters: GD&amp;T translation
    /// needs the \f markers that the font pass removes later. \S stacks and underline state survive
    /// as \S…; and \L/\l codes for the renderer and width estimator.
    /// </summary>
    public static string CleanAutoCadText(string? raw, string? styleFontName = null)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        string s = raw!;

        // \U+XXXX Unicode escapes → characters; diameter variants become Ø
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[Uu]\+([0-9A-Fa-f]{4})", m =>
        {
            // Exactly four hex digits are read, so "\U+00D8" becomes Ø and any following digit
            // stays literal text.
            int cp = Convert.ToInt32(m.Groups[1].Value, 16);
            switch (cp)
            {
                case 0x00D8: case 0x03A6: case 0x2205: case 0x2300: return "Ø";
                case 0x00F8: case 0x03C6: return "ø";
                default: return ((char)cp).ToString();
            }
        });

        // Normalize diameter sign variants to Ø.
        s = s.Replace('∅', 'Ø')  // U+2205
            .Replace('⌀', 'Ø');  // U+2300

        // GD&T font ASCII codes: \fAIGDT...;\C2;n -> GD&T symbol
        s = System.Text.RegularExpressions.Regex.Replace(s,
            @"\\[fF](?i:AIGDT|AMGDT|GDT)[^;]*;((?:\\[A-Za-z][^;]*;|\\[LlOoKk]\s*|\{)*)([nxvwujbfr])",
            m => m.Groups[1].Value + TranslateGdtChar(m.Groups[2].Value[0]));

        // Style font itself is GD&T: translate a leading symbol code without an \f marker.
        if (IsGdtFontName(styleFontName))
        {
            // Anchored at the start and followed by the end, a digit, a dot, a sign or whitespace,
            // so "n12" becomes "Ø12" while a word such as "nut" is left alone.
            s = System.Text.RegularExpressions.Regex.Replace(s,
                @"^([nxvwujbfr])(?=$|[0-9.\s+-])",
                m => TranslateGdtChar(m.Groups[1].Value[0]));
        }

        // %% control codes
        s = System.Text.RegularExpressions.Regex.Replace(s, "%%c", "Ø", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        s = System.Text.RegularExpressions.Regex.Replace(s, "%%d", "°", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        s = System.Text.RegularExpressions.Regex.Replace(s, "%%p", "±", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Numeric %% codes follow the named ones; these map several numbers to the same diameter
        // sign.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"%%(?:216|127|129)", "Ø");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"%%248", "ø");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"%%176", "°");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"%%177", "±");
        // Overline and strike toggles are dropped, but %%u is kept for NormalizeUnderlineAndBraces
        // to turn into underline markers.
        s = System.Text.RegularExpressions.Regex.Replace(s, "%%[ok]", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // MTEXT paragraph formatting removed; \P line breaks become newlines
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\\p[^;\\]+;?", "");
        s = s.Replace("\\P", "\n").Replace("\\p", "\n");
        s = s.Replace("\\~", " "); // non-breaking space
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[fF][^;\\]+;?", ""); // font
        // Removes alignment, color, tracking, height, width and oblique codes with their
        // arguments. \L, \l and \S are untouched.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[ACTHWQacthwq][^;\\]+;?", ""); // height color tracking width oblique
        // Overline and strike toggles carry no argument and are removed bare.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[OoKk]", "");
        // Rewrites each stack into the canonical \Snum op den; form, trimming both parts.
        // "\S+0.1/-0.2;" becomes "\S+0.1^-0.2;", while "\S1/2;" keeps its fraction slash.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\\[Ss]([^;^#/}]*?)([\^#/])([^;}]*?)(?:;|(?=\})|$)", m =>
        {
            var n = m.Groups[1].Value.Trim();
            var op = m.Groups[2].Value;
            var d = m.Groups[3].Value.Trim();
            // "#" and signed "/" stacks are rendered as tolerance stacks ("^").
            if (op == "#" || (op == "/" && (n.StartsWith('+') || n.StartsWith('-') || d.StartsWith('+') || d.StartsWith('-')))) op = "^";
            return $"\\S{n}{op}{d};";
        });
        // Runs last so that braces left by the earlier passes still scope underline state.
        s = NormalizeUnderlineAndBraces(s);
        return s.Trim();
    }

    /// <summary>
    /// Walks the text tracking underline on or off, and drops the braces themselves. Each '{' saves
    /// the current state and the matching '}' restores it. A marker is emitted only where the state
    /// really changes. For example, "{\Lab}c" becomes "\Lab\lc".
    /// </summary>
    private static string NormalizeUnderlineAndBraces(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        bool ul = false;
        var braceS = new System.Collections.Generic.Stack<bool>();
        var sb = new System.Text.StringBuilder(s.Length + 8);

        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '{')
            {
                braceS.Push(ul);
            }
            else if (ch == '}')
            {
                // An unmatched '}' restores the state as off.
                bool restored = braceS.Count > 0 ? braceS.Pop() : false;
                if (ul && !restored) sb.Append("\\l");
                else if (!ul && restored) sb.Append("\\L");
                ul = restored;
            }
            else if (ch == '\\' && i + 1 < s.Length && (s[i + 1] == 'L' || s[i + 1] == 'l'))
            {
                bool turnsOn = (s[i + 1] == 'L');
                if (turnsOn && !ul) { sb.Append("\\L"); ul = true; }
                else if (!turnsOn && ul) { sb.Append("\\l"); ul = false; }
                i++;
            }
            else if (ch == '%' && i + 2 < s.Length && s[i + 1] == '%' && (s[i + 2] == 'u' || s[i + 2] == 'U'))
            {
                // %%u is a toggle, unlike \L and \l which set the state explicitly.
                ul = !ul;
                sb.Append(ul ? "\\L" : "\\l");
                i += 2;
            }
            else if (ch == '\n')
            {
                // Underline is closed before each newline and reopened after it, so every line
                // carries balanced markers.
                if (ul) sb.Append("\\l");
                sb.Append(ch);
                if (ul) sb.Append("\\L");
            }
            else
            {
                sb.Append(ch);
            }
        }
        // A run still open at the end is closed, so the output never ends underlined.
        if (ul) sb.Append("\\l");

        // Removes empty runs, where underline was switched on and straight off again.
        return sb.ToString().Replace("\\L\\l", "");
    }

    /// <summary>
    /// Appends the interior points of a bulged polyline segment. The caller adds both endpoints.
    /// Bulge is tan(θ/4), so θ = 4·atan(bulge) and its sign gives the direction. With chord 2 and
    /// bulge 1, θ = π, the radius is 1, midLift is 0 so the center is the chord midpoint, and 15
    /// points are added over 16 steps. bulge must be nonzero, as midLift divides by it.
    /// </summary>
    private static void AppendBulgeArcPoints(
        double x1,
        double y1,
        double x2,
        double y2,
        double bulge,
        BlockTransform2D tf,
        List<CadPoint2D> outPts)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var chord = Math.Sqrt(dx * dx + dy * dy);
        // Coincident endpoints define no arc.
        if (chord < 1e-6) return;

        var theta = 4.0 * Math.Atan(bulge);
        var radius = chord / (2.0 * Math.Sin(Math.Abs(theta) * 0.5));
        // Signed distance from the chord midpoint to the center, along the chord's left normal.
        var midLift = chord * 0.5 * (1.0 - bulge * bulge) / (2.0 * bulge);
        var mx = (x1 + x2) * 0.5;
        var my = (y1 + y2) * 0.5;
        var nx = -dy / chord;
        var ny = dx / chord;
        var cx = mx + nx * midLift;
        var cy = my + ny * midLift;
        var start = Math.Atan2(y1 - cy, x1 - cx);
        // One step per π/16 of sweep, clamped to 4–24. Bulge 0.1 gives θ ≈ 0.4, which yields 2 and
        // is raised to 4.
        var steps = Math.Clamp((int)(Math.Abs(theta) / (Math.PI / 16.0)), 4, 24);

        for (var s = 1; s < steps; ++s)
        {
            var a = start + theta * s / steps;
            var x = cx + Math.Abs(radius) * Math.Cos(a);
            var y = cy + Math.Abs(radius) * Math.Sin(a);
            outPts.Add(tf.Apply(x, y));
        }
    }

    /// <summary>
    /// Samples an ellipse or elliptic arc in world space, including both endpoints. A normal
    /// pointing down the Z axis mirrors the center and major axis in X. A zero-length major axis
    /// yields no points.
    /// </summary>
    private static List<CadPoint2D> SampleEllipsePoints(Ellipse ellipse, BlockTransform2D tf)
    {
        var flipZ = ellipse.Normal.Z < -0.5;
        var cx = flipZ ? -ellipse.Center.X : ellipse.Center.X;
        var cy = ellipse.Center.Y;
        var majorX = flipZ ? -ellipse.MajorAxisEndPoint.X : ellipse.MajorAxisEndPoint.X;
        var majorY = ellipse.MajorAxisEndPoint.Y;
        var semiMajor = Math.Sqrt(majorX * majorX + majorY * majorY);
        if (semiMajor < 1e-6) return [];

        var semiMinor = semiMajor * ellipse.RadiusRatio;
        var ux = majorX / semiMajor;
        var uy = majorY / semiMajor;
        var vx = -uy;
        var vy = ux;
        var startParam = ellipse.IsFullEllipse ? 0.0 : ellipse.StartParameter;
        // A wrapped or zero sweep (end ≤ start) gets a full turn added, so start 5.5 and end 0.5
        // sweep about 1.28 rad.
        var sweepParam = (ellipse.IsFullEllipse ? Math.PI * 2.0 : ellipse.EndParameter) - startParam;
        if (sweepParam <= 1e-5) sweepParam += Math.PI * 2.0;

        // Keep hatch boundaries smooth but bounded.
        var steps = Math.Clamp((int)(sweepParam / (Math.PI / 18.0)), 12, 48);
        var pts = new List<CadPoint2D>(steps + 1);
        for (var i = 0; i <= steps; ++i)
        {
            var a = startParam + sweepParam * i / steps;
            var lx = Math.Cos(a) * semiMajor;
            var ly = Math.Sin(a) * semiMinor;
            var wx = cx + ux * lx + vx * ly;
            var wy = cy + uy * lx + vy * ly;
            pts.Add(tf.Apply(wx, wy));
        }
        return pts;
    }

    /// <summary>
    /// Approximates a spline without evaluating its basis. The transformed control points, or the
    /// fit points when there are fewer than two control points, go through two rounds of corner
    /// cutting. Each round keeps both ends and replaces every segment with points at 1/4 and 3/4,
    /// so n points become 2n: 4 control points give 8, then 16.
    /// </summary>
    private static List<CadPoint2D> SampleSplinePoints(Spline spline, BlockTransform2D tf)
    {
        var controls = spline.ControlPoints.Count >= 2
            ? spline.ControlPoints.Select(p => tf.Apply(p, spline.Normal.Z)).ToList()
            : spline.FitPoints.Select(p => tf.Apply(p, spline.Normal.Z)).ToList();

        // With two or fewer points there is no corner to cut.
        if (controls.Count <= 2) return controls;

        var smooth = new List<CadPoint2D>(controls);
        for (var iter = 0; iter < 2; ++iter)
        {
            var next = new List<CadPoint2D>(smooth.Count * 2);
            next.Add(smooth[0]);
            for (var i = 0; i < smooth.Count - 1; ++i)
            {
                var p0 = smooth[i];
                var p1 = smooth[i + 1];
                next.Add(new CadPoint2D(p0.X * 0.75 + p1.X * 0.25, p0.Y * 0.75 + p1.Y * 0.25));
                next.Add(new CadPoint2D(p0.X * 0.25 + p1.X * 0.75, p0.Y * 0.25 + p1.Y * 0.75));
            }
            next.Add(smooth[^1]);
            smooth = next;
        }
        return smooth;
    }

    private static void FlattenHatchEntity(
        Hatch hatch,
        BlockTransform2D tf,
        string layerName,
        byte r,
        byte g,
        byte b,
        short aci,
        float lw,
        List<CadRenderEntity> outList)
    {
        // Each boundary path yields one closed point loop, already in world coordinates.
        var loops = new List<List<CadPoint2D>>();
        foreach (var path in hatch.Paths)
        {
            var loopPts = new List<CadPoint2D>();
            foreach (var edge in path.Edges)
            {
                switch (edge)
                {
                    case Hatch.BoundaryPath.Line le:
                        // Consecutive line edges repeat their shared vertex; the dedup pass below
                        // removes it.
                        loopPts.Add(tf.Apply(le.Start.X, le.Start.Y));
                        loopPts.Add(tf.Apply(le.End.X, le.End.Y));
                        break;
                    case Hatch.BoundaryPath.Polyline pl:
                    {
                        // Each vertex is (x, y, bulge); a bulged segment, the closing one included,
                        // is sampled as its arc.
                        for (var vi = 0; vi < pl.Vertices.Count; vi++)
                        {
                            var v = pl.Vertices[vi];
                            loopPts.Add(tf.Apply(v.X, v.Y));
                            // The modulo wraps the last vertex to the first, so a bulge on the
                            // last vertex bends the closing segment.
                            var next = pl.Vertices[(vi + 1) % pl.Vertices.Count];
                            if (Math.Abs(v.Z) > 0.00001)
                                AppendBulgeArcPoints(v.X, v.Y, next.X, next.Y, v.Z, tf, loopPts);
                        }
                        break;
                    }
                    case Hatch.BoundaryPath.Arc arc:
                    {
                        // 16 segments give 17 points, both ends included.
                        const int segs = 16;
                        // A clockwise arc uses negated angles, so a sweep from -start to -end runs
                        // the other way. A zero sweep is treated as a full circle, and a sweep that
                        // crosses zero is wrapped into the arc's own direction.
                        var startRad = arc.CounterClockWise ? arc.StartAngle : -arc.StartAngle;
                        var endRad = arc.CounterClockWise ? arc.EndAngle : -arc.EndAngle;
                        var sweepRad = endRad - startRad;
                        // For example, a counter-clockwise arc from 6.0 to 0.5 rad first gets a
                        // sweep of −5.5 rad, and adding 2π turns it into about 0.78 rad.
                        if (Math.Abs(sweepRad) < 1e-5) sweepRad = Math.PI * 2.0;
                        else if (arc.CounterClockWise && sweepRad < 0) sweepRad += Math.PI * 2.0;
                        else if (!arc.CounterClockWise && sweepRad > 0) sweepRad -= Math.PI * 2.0;
                        for (var s = 0; s <= segs; ++s)
                        {
                            var ang = startRad + sweepRad * s / segs;
                            loopPts.Add(tf.Apply(
                                arc.Center.X + arc.Radius * Math.Cos(ang),
                                arc.Center.Y + arc.Radius * Math.Sin(ang)));
                        }
                        break;
                    }
                    case Hatch.BoundaryPath.Ellipse hatchEllipse:
                    {
                        // If the converted edge is not an Ellipse, the edge adds no points.
                        if (hatchEllipse.ToEntity() is not Ellipse ellipse) break;
                        loopPts.AddRange(SampleEllipsePoints(ellipse, tf));
                        break;
                    }
                }
            }
            // Drops points within 1e-4 of the previous kept point (squared distance 1e-8), and
            // drops a last point that repeats the first.
            var dedup = new List<CadPoint2D>(loopPts.Count);
            foreach (var p in loopPts)
            {
                if (dedup.Count > 0 && dedup[^1].DistanceSquaredTo(p) <= 1e-8) continue;
                dedup.Add(p);
            }
            if (dedup.Count >= 3 && dedup[0].DistanceSquaredTo(dedup[^1]) <= 1e-8)
                dedup.RemoveAt(dedup.Count - 1);
            // Loops with fewer than three distinct points enclose no area and are skipped.
            if (dedup.Count >= 3) loops.Add(dedup);
        }
        if (loops.Count == 0) return;

        // Solid fill — one polygon per boundary loop
        if (hatch.IsSolid)
        {
            foreach (var loop in loops)
            {
                var solid = new CadRenderEntity
                {
                    Kind = CadEntityKind.SolidFill,
                    LayerName = layerName,
                    ColorR = r,
                    ColorG = g,
                    ColorB = b,
                    AciColorIndex = aci,
                    LineWeightMm = lw,
                    Vertices = loop,
                    IsClosed = true
                };
                solid.RecomputeBounds();
                outList.Add(solid);
            }
            return;
        }

        // Pattern / ANSI hatch — clip scan lines to all boundary loops (honors holes)
        var subs = new List<CadRenderEntity>();
        var lines = hatch.Pattern?.Lines;
        if (lines is { Count: > 0 })
        {
            foreach (var li in lines)
            {
                // Loops are already transformed, so the line angle is turned by the transform's
                // rotation as well.
                var ang = li.Angle + tf.RotationRad;
                // Spacing is the offset's component perpendicular to the line direction, |−ox·sinθ
                // + oy·cosθ|. At angle 0 with offset (0, 3.175) it is 3.175. Only each line's
                // angle and offset are used.
                var lenRaw = Math.Abs(-li.Offset.X * Math.Sin(li.Angle) + li.Offset.Y * Math.Cos(li.Angle));
                // An offset running along the line gives zero perpendicular spacing, so its full
                // length is used instead.
                if (lenRaw < 1e-4) lenRaw = Math.Sqrt(li.Offset.X * li.Offset.X + li.Offset.Y * li.Offset.Y);
                var spacing = tf.ApplyScale(lenRaw);
                // Spacing below 0.25 falls back to a fixed 2.5
                if (spacing < 0.25) spacing = 2.5;
                // Each pattern line family is clipped against all loops on its own, and the
                // results are added to the same list.
                AppendClippedHatchLines(loops, ang, spacing, layerName, r, g, b, aci, lw, subs);
            }
        }
        else
        {
            var angle = Math.PI / 4.0 + hatch.PatternAngle + tf.RotationRad;
            // No pattern lines — default 45° lines at 3.175 × pattern scale
            var spacing = tf.ApplyScale(Math.Max(1.0, hatch.PatternScale > 0.1 ? 3.175 * hatch.PatternScale : 3.175));
            AppendClippedHatchLines(loops, angle, spacing, layerName, r, g, b, aci, lw, subs);
        }
        if (subs.Count > 0)
        {
            // All clipped segments travel as sub-entities of one polyline entity, so the hatch
            // stays a single item in the output.
            var grp = new CadRenderEntity
            {
                Kind = CadEntityKind.Polyline,
                LayerName = layerName,
                ColorR = r, ColorG = g, ColorB = b, AciColorIndex = aci,
                LineWeightMm = lw,
                SubEntities = subs
            };
            grp.RecomputeBounds();
            outList.Add(grp);
        }
    }

    /// <summary>
    /// Cuts parallel lines at angleRad through the loops with an even-odd rule, so inner loops
    /// become gaps. Points are projected to u along the line direction and v across it. Lines run
    /// at whole multiples of gap in v, and each crossing's u value is found by interpolating along
    /// the edge.
    /// </summary>
    private static void AppendClippedHatchLines(
        List<List<CadPoint2D>> loops,
        double angleRad,
        double spacing,
        string layerName,
        byte r,
        byte g,
        byte b,
        short aci,
        float lw,
        List<CadRenderEntity> outSubList)
    {
        var cos = Math.Cos(angleRad);
        var sin = Math.Sin(angleRad);
        var minV = double.MaxValue;
        var maxV = double.MinValue;
        foreach (var loop in loops)
        {
            foreach (var p in loop)
            {
                var v = -p.X * sin + p.Y * cos;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }
        }
        // A loop set with no extent across the line direction yields no lines.
        if (maxV <= minV + 1e-6) return;

        var range = maxV - minV;
        // Caps the count at about 400 lines per call. A range of 1000 with spacing 1 gets a gap of
        // 2.5.
        var gap = Math.Max(spacing, range / 400.0);
        // Snapping the first line to a multiple of gap keeps line positions tied to the origin,
        // independent of where the loops sit.
        var start = Math.Floor(minV / gap) * gap;
        var hits = new List<double>(16);
        for (var d = start; d <= maxV; d += gap)
        {
            // Lines at the very edges of the range would only graze a vertex, so they are skipped.
            if (d <= minV + 1e-5 || d >= maxV - 1e-5) continue;
            hits.Clear();
            foreach (var loop in loops)
            {
                var n = loop.Count;
                for (var i = 0; i < n; ++i)
                {
                    var pa = loop[i];
                    var pb = loop[(i + 1) % n];
                    var va = -pa.X * sin + pa.Y * cos;
                    var vb = -pb.X * sin + pb.Y * cos;
                    // The half-open test counts a vertex lying exactly on the line once, not
                    // twice, which keeps crossings paired.
                    if (!((va <= d && vb > d) || (vb <= d && va > d))) continue;
                    var t = (d - va) / (vb - va);
                    var au = pa.X * cos + pa.Y * sin;
                    var bu = pb.X * cos + pb.Y * sin;
                    var u = au + t * (bu - au);
                    hits.Add(u);
                }
            }
            if (hits.Count < 2) continue;
            // Sorted crossings pair up as inside spans: 1st–2nd, 3rd–4th, and so on. An odd
            // leftover crossing is ignored.
            hits.Sort();
            for (var i = 0; i + 1 < hits.Count; i += 2)
            {
                var u0 = hits[i];
                var u1 = hits[i + 1];
                if (u1 - u0 < 1e-3) continue;
                // Rotates (u, d) back to world: x = u·cos − d·sin, y = u·sin + d·cos.
                var p0 = new CadPoint2D(u0 * cos - d * sin, u0 * sin + d * cos);
                var p1 = new CadPoint2D(u1 * cos - d * sin, u1 * sin + d * cos);
                var line = new CadRenderEntity
                {
                    Kind = CadEntityKind.Line,
                    LayerName = layerName,
                    ColorR = r,
                    ColorG = g,
                    ColorB = b,
                    AciColorIndex = aci,
                    LineWeightMm = lw,
                    StartPoint = p0,
                    EndPoint = p1
                };
                line.RecomputeBounds();
                outSubList.Add(line);
            }
        }
    }

    /// <summary>
    /// Estimates the width of the widest line of cleaned text. Hangul syllables count 1.65 units
    /// and every other character counts 1.0, all times height × 0.58 × the clamped width factor.
    /// "AB가" at height 2.5 and factor 1 gives 3.65 × 1.45 ≈ 5.29.
    /// </summary>
    private static double EstimateCleanedTextWidth(string? cleanText, double height, double widthFactor)
    {
        if (string.IsNullOrWhiteSpace(cleanText)) return 0.0;
        var wf = Math.Clamp(widthFactor, 0.35, 2.5);
        double maxW = 0.0;
        foreach (var line in cleanText.Split('\n'))
        {
            // A stack counts as its longer part, so "\S+0.1^-0.25;" counts as "-0.25". Backslashes
            // and other leftover characters still count as columns.
            var compact = line.Contains("\\S", StringComparison.OrdinalIgnoreCase)
                ? System.Text.RegularExpressions.Regex.Replace(line, @"\\[Ss]([^;^#/]*?)([\^#/])([^;]*?);", m =>
                {
                    var n = m.Groups[1].Value;
                    var d = m.Groups[3].Value;
                    return n.Length < d.Length ? d : n;
                })
                : line;
            // Strip MTEXT underline markers — they consume no column width.
            compact = compact.Replace("\\L", "").Replace("\\l", "");
            double w = 0.0;
            foreach (var ch in compact)
            {
                if (ch is >= '\uAC00' and <= '\uD7A3')
                    w += 1.65; // Hangul glyphs are wider than Latin glyphs
                else
                    w += 1.0;
            }
            var estimated = w * height * 0.58 * wf;
            if (estimated > maxW) maxW = estimated;
        }
        return maxW;
    }
}
