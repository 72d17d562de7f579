/*
 * Resolves typefaces for CAD text entities and draws their text onto a SkiaSharp canvas. On first
 * use, EnsureInitialized loads bundled font files into a cache and picks Korean faces from the
 * Windows font folder or from installed families. ResolveTypefaces then maps a style name, a font
 * file and a big-font file to a primary face, a Korean fallback face and a stroke-font flag.
 * DrawCadTextEntity splits the text into lines, ParseLineSegments cuts each line into plain and
 * stacked-fraction segments, and SplitIntoFontRuns divides those into runs by face, special symbol
 * and underline state. DrawFontTextRun paints each run as text or as a vector symbol, advancing by
 * widths measured during parsing.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DwgViewer.Engine.Models;
using SkiaSharp;

namespace DwgViewer.Engine.Services;

/// <summary>
/// Every public entry point reaches EnsureInitialized, either directly or through ResolveTypefaces,
/// before it reads the face fields below.
/// </summary>
public static class CadFontManager
{
    /// <summary>
    /// Set only at the end of the locked block in EnsureInitialized. It is checked both before and
    /// inside the lock so the loading runs once.
    /// </summary>
    private static bool _isInitialized;
    /// <summary>
    /// Korean faces chosen once during initialization. Each comes from a file in the Windows font
    /// folder, the embedded cache or an installed family, and ResolveTypefaces falls back through
    /// them with ?? chains.
    /// </summary>
    private static SKTypeface? _gulimChe;
    private static SKTypeface? _dotumChe;
    private static SKTypeface? _batangChe;
    private static SKTypeface? _malgunGothic;
    private static SKTypeface? _malgunGothicBold;
    private static SKTypeface? _nanumGothic;
    private static SKTypeface? _nanumGothicBold;

    /// <summary>
    /// Faces from LoadBundledCadFonts, keyed by the exact file name in that method's list and
    /// compared case-insensitively. ResolveTypefaces looks up these same names to find stroke-font
    /// substitutes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SKTypeface> EmbeddedTypefaces = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lazily filled cache for GetOrLoadSystemFont. Keys are the family name with "|B" appended for
    /// bold, so the regular and bold faces of one family are kept apart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SKTypeface> SystemTypefaces = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the one-time loading in EnsureInitialized.
    /// </summary>
    private static readonly object InitLock = new();
    
    // Regex for resolving stacking fractions (\S...; tokens)
    private static readonly Regex StackTokenRegex = new(@"\\[Ss]([^;^#/]*?)([\^#/])([^;]*?);", RegexOptions.Compiled);
    
    /// <summary>
    /// One horizontal piece of a text line. A plain segment uses MainRuns and Width. A stacked
    /// fraction leaves MainRuns empty and uses the upper and lower runs, their widths and indents;
    /// its Width covers the lead gap, the wider row plus its indent, and the trail gap, so the
    /// drawing loop can advance past it.
    /// </summary>
    private readonly record struct CadLineSegment(
        bool IsStack,
        char StackSeparator,
        List<FontTextRun> MainRuns,
        List<FontTextRun> UpperRuns,
        List<FontTextRun> LowerRuns,
        float Width,
        float UpperWidth,
        float LowerWidth,
        float UpperIndent,
        float LowerIndent);

    /// <summary>
    /// Symbols that DrawFontTextRun draws as stroked paths rather than taking them from a font.
    /// None means the run is ordinary text.
    /// </summary>
    private enum CadSpecialGlyph
    {
        None = 0,
        DiameterSymbol,
        CounterboreSymbol,
        CountersinkSymbol,
        DepthSymbol
    }

    /// <summary>
    /// A stretch of characters drawn with one face, one special-glyph kind and one underline state.
    /// Width is measured once in SplitIntoFontRuns and is used for both alignment and pen advance,
    /// so drawing never re-measures.
    /// </summary>
    private readonly record struct FontTextRun(
        string Text,
        bool UsePrimary,
        float Width,
        CadSpecialGlyph SpecialGlyph = CadSpecialGlyph.None,
        bool IsUnderlined = false);
    
    /// <summary>
    /// Double-checked lock. The first check skips the lock once setup is done; the second stops a
    /// thread that waited on the lock from loading again.
    /// </summary>
    public static void EnsureInitialized()
    {
        if (_isInitialized) return;
        lock (InitLock)
        {
            if (_isInitialized) return;
            
            // Must run before the assignments below, because the two nanum fields read
            // EmbeddedTypefaces, which this call fills.
            LoadBundledCadFonts();

            // Each face first tries a file in the Windows font folder with a fixed face index
            // inside that file. If that yields null, it tries the listed family names in order
            // through LoadSystemFamily.
            _gulimChe      = TryLoadWindowsFontFile("gulim.ttc", 1) ?? LoadSystemFamily(false, "GulimChe", "굴림체", "Gulim", "굴림");
            _dotumChe      = TryLoadWindowsFontFile("gulim.ttc", 3) ?? LoadSystemFamily(false, "DotumChe", "돋움체", "Dotum", "돋움");
            _batangChe     = TryLoadWindowsFontFile("batang.ttc", 1) ?? LoadSystemFamily(false, "BatangChe", "바탕체", "Batang", "바탕");
            _malgunGothic  = TryLoadWindowsFontFile("malgun.ttf", 0) ?? LoadSystemFamily(false, "Malgun Gothic", "맑은 고딕", "Gulim");
            _malgunGothicBold = TryLoadWindowsFontFile("malgunbd.ttf", 0) ?? LoadSystemFamily(true, "Malgun Gothic", "맑은 고딕") ?? _malgunGothic;
            // Prefers the face loaded from the bundled list, then an installed family, then the
            // fallbacks on the right.
            _nanumGothic   = EmbeddedTypefaces.TryGetValue("NanumGothic.ttf", out var ng) ? ng : LoadSystemFamily(false, "NanumGothic", "나눔고딕") ?? _malgunGothic;
            _nanumGothicBold = EmbeddedTypefaces.TryGetValue("NanumGothicBold.ttf", out var ngb) ? ngb : LoadSystemFamily(true, "NanumGothic", "나눔고딕") ?? _nanumGothic ?? _malgunGothicBold;
            
            _isInitialized = true;
        }
    }
    
    /// <summary>
    /// Returns null when the file is absent or loading throws, so callers can chain a fallback with
    /// ??. The folder path is fixed, so where it does not exist this always returns null.
    /// </summary>
    private static SKTypeface? TryLoadWindowsFontFile(string fileName, int ttcIndex)
    {
        try
        {
            string fontPath = Path.Combine(@"C:\Windows\Fonts", fileName);
            if (File.Exists(fontPath))
            {
                return SKTypeface.FromFile(fontPath, ttcIndex);
            }
        }
        catch
        {
            // Ignore file load errors
        }
        return null;
    }
    
    /// <summary>
    /// Tries each candidate family in order and keeps the first face whose reported family name is
    /// non-blank and not Segoe UI. A result reporting Segoe UI is rejected and the next name is
    /// tried. When no candidate passes, it returns SKTypeface.Default.
    /// </summary>
    private static SKTypeface? LoadSystemFamily(bool isBold, params string[] candidates)
    {
        var requestedStyle = isBold ? SKFontStyle.Bold : SKFontStyle.Normal;
        foreach (string name in candidates)
        {
            var typeface = SKTypeface.FromFamilyName(name, requestedStyle);
            if (typeface is not null && !string.IsNullOrWhiteSpace(typeface.FamilyName) &&
                !typeface.FamilyName.Equals("Segoe UI", StringComparison.OrdinalIgnoreCase))
            {
                return typeface;
            }
        }
        return SKTypeface.Default;
    }
    
    /// <summary>
    /// Loads each file name in the list into EmbeddedTypefaces. It tries, in order, the
    /// Assets/CadFonts folder beside the application, an embedded resource whose name ends with the
    /// file name, and the Windows font folder. The first source that yields a face wins; files
    /// found nowhere are simply absent from the cache.
    /// </summary>
    private static void LoadBundledCadFonts()
    {
        // Font files to load from the assets folder, embedded resources or the Windows Fonts folder
        string[] fontFiles = new[]
        {
            "NanumGothic.ttf", "NanumGothicBold.ttf",
            "romans__.ttf", "simplex_.ttf", "txt_____.ttf",
            "isocp___.ttf", "isocpeur.ttf", "isoct___.ttf",
            "gdt_____.ttf", "AMGDT___.ttf", "AIGDT___.TTF",
            "complex_.ttf", "monotxt_.ttf", "italic__.ttf",
            "symath__.ttf"
        };

        string assetsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "CadFonts");
        var assembly = Assembly.GetExecutingAssembly();
        // Read once, so the per-file suffix search below does not query the assembly again.
        string[] resourceNames = assembly.GetManifestResourceNames();

        foreach (var fileName in fontFiles)
        {
            SKTypeface? typeface = null;

            // 1. Try from explicit Assets/CadFonts folder (highest priority for overrides)
            string localPath = Path.Combine(assetsFolder, fileName);
            if (File.Exists(localPath))
            {
                typeface = SKTypeface.FromFile(localPath, 0);
            }

            // 2. Try from manifest resource if not found locally
            if (typeface == null)
            {
                // Manifest resource names carry a namespace prefix, so the match is by suffix. If
                // several names end the same way, the first one is used.
                var resKey = resourceNames.FirstOrDefault(r => r.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
                if (resKey != null)
                {
                    using var stream = assembly.GetManifestResourceStream(resKey);
                    if (stream != null)
                    {
                        // The whole resource is copied into memory and rewound to the start before
                        // Skia reads it.
                        var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        ms.Position = 0;
                        typeface = SKTypeface.FromStream(ms, 0);
                    }
                }
            }

            // 3. Fallback to Windows system fonts directory
            if (typeface == null)
            {
                string winPath = Path.Combine(@"C:\Windows\Fonts", fileName);
                if (File.Exists(winPath))
                {
                    typeface = SKTypeface.FromFile(winPath, 0);
                }
            }

            if (typeface != null)
            {
                // Keyed by the list entry rather than by the resource name or path found, so
                // lookups in ResolveTypefaces use these exact names.
                EmbeddedTypefaces[fileName] = typeface;
            }
        }
    }
    
    /// <summary>
    /// Returns (Primary, Fallback, IsStrokeFont), comparing names lowercased and without extension.
    /// It first chooses the Korean fallback korFont from the big-font and font names, then tests
    /// the font file and style names against a fixed sequence of checks; the first match returns.
    /// IsStrokeFont is true only when an embedded substitute for a shape font is returned. That
    /// flag makes the caller thicken glyphs and keep Korean characters on the fallback face.
    /// </summary>
    public static (SKTypeface Primary, SKTypeface Fallback, bool IsStrokeFont) ResolveTypefaces(
        string styleName, string fontFile, string bigFontFile, bool isBold = false)
    {
        EnsureInitialized();
        string sFontFile = (fontFile ?? string.Empty).Trim();
        // Null inputs become empty strings, so a missing name matches no check. For example,
        // "SIMPLEX.SHX " becomes "simplex".
        string fontFileBaseLower = Path.GetFileNameWithoutExtension(sFontFile).Trim().ToLowerInvariant();
        string bigFontFileLower = Path.GetFileNameWithoutExtension(bigFontFile ?? string.Empty).Trim().ToLowerInvariant();
        string styleNameLower = (styleName ?? string.Empty).Trim().ToLowerInvariant();
        
        // Default Korean fallback. The branches below replace it only when their face was loaded.
        // Branch order matters: a big-font name containing "gd" picks _dotumChe even if the font
        // name also mentions batang.
        SKTypeface korFont = _gulimChe ?? _malgunGothic ?? SKTypeface.Default;
        
        if (bigFontFileLower.Contains("gd") || bigFontFileLower.Contains("tg") || bigFontFileLower.Contains("dotum") || fontFileBaseLower.Contains("돋움") || fontFileBaseLower.Contains("dotum"))
        {
            korFont = _dotumChe ?? korFont;
        }
        else if (bigFontFileLower.Contains("tm") || bigFontFileLower.Contains("batang") || fontFileBaseLower.Contains("바탕") || fontFileBaseLower.Contains("batang"))
        {
            korFont = _batangChe ?? korFont;
        }
        else if (fontFileBaseLower.Contains("나눔") || fontFileBaseLower.Contains("nanum") || styleNameLower.Contains("나눔") || styleNameLower.Contains("nanum"))
        {
            korFont = isBold ? (_nanumGothicBold ?? _nanumGothic ?? _malgunGothic ?? korFont) : (_nanumGothic ?? _malgunGothic ?? korFont);
        }
        else if (fontFileBaseLower.Contains("맑은") || fontFileBaseLower.Contains("malgun") || fontFileBaseLower.Contains("고딕") || fontFileBaseLower.Contains("gothic") ||
                 styleNameLower.Contains("맑은") || styleNameLower.Contains("malgun") || styleNameLower.Contains("고딕") || styleNameLower.Contains("gothic"))
        {
            korFont = isBold ? (_malgunGothicBold ?? _malgunGothic ?? korFont) : (_malgunGothic ?? korFont);
        }
        
        // From here on, each check returns. The Korean-family checks come before the shape-font
        // checks, so a font file named "nanum_simplex" resolves to the nanum face, not a stroke
        // font.
        if (fontFileBaseLower.Contains("나눔") || fontFileBaseLower.Contains("nanum") || styleNameLower.Contains("나눔") || styleNameLower.Contains("nanum"))
        {
            var nanumFont = isBold ? (_nanumGothicBold ?? _nanumGothic ?? _malgunGothic ?? korFont) : (_nanumGothic ?? _malgunGothic ?? korFont);
            return (nanumFont, nanumFont, false);
        }
        if (fontFileBaseLower.Contains("맑은") || fontFileBaseLower.Contains("malgun") || styleNameLower.Contains("맑은") || styleNameLower.Contains("malgun"))
        {
            var malgunFont = isBold ? (_malgunGothicBold ?? _malgunGothic ?? korFont) : (_malgunGothic ?? korFont);
            return (malgunFont, malgunFont, false);
        }
        if (fontFileBaseLower.Contains("고딕") || fontFileBaseLower.Contains("gothic") || styleNameLower.Contains("고딕") || styleNameLower.Contains("gothic"))
        {
            var cadGothicFont = isBold ? (_nanumGothicBold ?? _nanumGothic ?? _malgunGothic ?? korFont) : (_nanumGothic ?? _malgunGothic ?? korFont);
            return (cadGothicFont, cadGothicFont, false);
        }
        // The "che" checks precede the shorter name checks. Otherwise "gulimche", which also
        // contains "gulim", would get the installed family with korFont as fallback instead of
        // _gulimChe.
        if (fontFileBaseLower.Contains("굴림체") || fontFileBaseLower.Contains("gulimche"))
            return (_gulimChe ?? korFont, _gulimChe ?? korFont, false);
        if (fontFileBaseLower.Contains("굴림") || fontFileBaseLower.Contains("gulim") || fontFileBaseLower.Contains("ngulim"))
            return (GetOrLoadSystemFont("Gulim", isBold), korFont, false);
        if (fontFileBaseLower.Contains("돋움체") || fontFileBaseLower.Contains("dotumche"))
            return (_dotumChe ?? korFont, _dotumChe ?? korFont, false);
        if (fontFileBaseLower.Contains("돋움") || fontFileBaseLower.Contains("dotum"))
            return (GetOrLoadSystemFont("Dotum", isBold), _dotumChe ?? korFont, false);
        if (fontFileBaseLower.Contains("바탕") || fontFileBaseLower.Contains("batang") || fontFileBaseLower.Contains("명조") || fontFileBaseLower.Contains("myeongjo"))
            return (_batangChe ?? korFont, _batangChe ?? korFont, false);
        if (fontFileBaseLower.Contains("arial")) return (GetOrLoadSystemFont("Arial", isBold), korFont, false);
        if (fontFileBaseLower.Contains("tahoma")) return (GetOrLoadSystemFont("Tahoma", isBold), korFont, false);
        if (fontFileBaseLower.Contains("times")) return (GetOrLoadSystemFont("Times New Roman", isBold), _batangChe ?? korFont, false);
        // The lowercased base name is used as the family name. GetOrLoadSystemFont returns a
        // substitute rather than null when that family is not installed.
        if (fontFileBaseLower.Contains("calibri") || fontFileBaseLower.Contains("verdana") || fontFileBaseLower.Contains("consolas") || fontFileBaseLower.Contains("segoe"))
            return (GetOrLoadSystemFont(fontFileBaseLower, isBold), korFont, false);
            
        // Shape-font names map to embedded substitutes only if that file was loaded. If it was
        // not, the name falls through to the later checks and finally to romans__ or korFont.
        if (fontFileBaseLower.StartsWith("simplex") && EmbeddedTypefaces.TryGetValue("simplex_.ttf", out var sx)) return (sx, korFont, true);
        if (fontFileBaseLower.StartsWith("txt") && EmbeddedTypefaces.TryGetValue("txt_____.ttf", out var tx)) return (tx, korFont, true);
        if (fontFileBaseLower.StartsWith("monotxt") && EmbeddedTypefaces.TryGetValue("monotxt_.ttf", out var mtx)) return (mtx, korFont, true);
        if (fontFileBaseLower.StartsWith("isocp"))
        {
            if (EmbeddedTypefaces.TryGetValue("isocpeur.ttf", out var ic)) return (ic, korFont, true);
            if (EmbeddedTypefaces.TryGetValue("isocp___.ttf", out var ic2)) return (ic2, korFont, true);
        }
        // The bare "iso" prefix also catches "isocp" names whose two isocp files were not loaded,
        // sending them to isoct___ when that file is available.
        if (fontFileBaseLower.StartsWith("isoct") || fontFileBaseLower.StartsWith("iso"))
        {
            if (EmbeddedTypefaces.TryGetValue("isoct___.ttf", out var i2)) return (i2, korFont, true);
        }
        if (fontFileBaseLower.Contains("aigdt") && EmbeddedTypefaces.TryGetValue("AIGDT___.TTF", out var ad)) return (ad, korFont, true);
        if (fontFileBaseLower.Contains("amgdt") && EmbeddedTypefaces.TryGetValue("AMGDT___.ttf", out var am)) return (am, korFont, true);
        if (fontFileBaseLower.StartsWith("gdt") && EmbeddedTypefaces.TryGetValue("gdt_____.ttf", out var gd)) return (gd, korFont, true);
        if (fontFileBaseLower.StartsWith("complex") || fontFileBaseLower.StartsWith("romanc") || fontFileBaseLower.StartsWith("romand"))
        {
            if (EmbeddedTypefaces.TryGetValue("complex_.ttf", out var cp)) return (cp, korFont, true);
        }
        if (fontFileBaseLower.StartsWith("italic") && EmbeddedTypefaces.TryGetValue("italic__.ttf", out var it)) return (it, korFont, true);
        
        // Fallback: Try loading custom TTF from Windows Fonts directory
        if (!sFontFile.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) && 
            !string.IsNullOrWhiteSpace(fontFileBaseLower) && 
            !fontFileBaseLower.StartsWith("romans") && 
            !fontFileBaseLower.Equals("standard", StringComparison.OrdinalIgnoreCase))
        {
            // Only names that are not .shx files, not blank, do not start with romans and are not
            // "standard" reach this point. For example, "myfont.ttf" looks up family "myfont" and
            // gets korFont as its fallback.
            var customTypeface = GetOrLoadSystemFont(fontFileBaseLower, isBold);
            if (customTypeface != null)
            {
                return (customTypeface, korFont, false);
            }
        }
        
        // Last resort for shape fonts and empty names: the embedded romans__ face as a stroke
        // font, or korFont in both slots if that file was not loaded.
        if (EmbeddedTypefaces.TryGetValue("romans__.ttf", out var rm)) return (rm, korFont, true);
        return (korFont, korFont, false);
    }
    
    /// <summary>
    /// Returns a cached face for a family and weight. A lookup that reports Segoe UI is rejected
    /// unless the request itself named segoe. The substitute is the bold or regular nanum face by
    /// weight, then _malgunGothic, then SKTypeface.Default, and it is cached under the same key, so
    /// a missing family is not queried again.
    /// </summary>
    private static SKTypeface GetOrLoadSystemFont(string familyName, bool isBold = false)
    {
        string cacheKey = isBold ? familyName + "|B" : familyName;
        return SystemTypefaces.GetOrAdd(cacheKey, _ =>
        {
            var requestedStyle = isBold ? SKFontStyle.Bold : SKFontStyle.Normal;
            var typeface = SKTypeface.FromFamilyName(familyName, requestedStyle);
            if (typeface is not null && !string.IsNullOrWhiteSpace(typeface.FamilyName) && 
                (!typeface.FamilyName.Equals("Segoe UI", StringComparison.OrdinalIgnoreCase) || familyName.Contains("segoe", StringComparison.OrdinalIgnoreCase)))
            {
                return typeface;
            }
            return (isBold ? _nanumGothicBold : _nanumGothic) ?? _malgunGothic ?? SKTypeface.Default;
        });
    }
    
    /// <summary>
    /// Draws the text with its insertion point at the canvas origin: x grows to the right, each
    /// line's baseline sits lineSpacing below the previous one, and the alignment codes shift lines
    /// relative to the origin. Four fonts share the width factor and shear: main and stacked sizes,
    /// each for the primary and Korean faces. Separate paints let stroke fonts and plot mode
    /// thicken outlines.
    /// </summary>
    public static void DrawCadTextEntity(SKCanvas canvas, CadRenderEntity ent, float fontPx, SKColor color, bool isPlotMode = false)
    {
        var (primaryTf, korFont, isStrokeFont) = ResolveTypefaces(
            ent.TextStyleName, ent.TextFontFile, ent.TextBigFontFile, ent.TextIsBold);
        
        // The width factor is clamped to [0.35, 2.5], so a value of 0 draws at 0.35 and a value of
        // 5 at 2.5.
        float scaleX = Math.Clamp(ent.TextWidthFactor, 0.35f, 2.5f);
        // Oblique angles within 0.1 degree of zero give no shear. Otherwise the shear is the
        // negated tangent; for example, 15 degrees gives about -0.268.
        float skewX = Math.Abs(ent.TextObliqueDeg) > 0.1f 
            ? -(float)Math.Tan(ent.TextObliqueDeg * Math.PI / 180.0)
            : 0f;
        
        // The primary face is scaled by 1.24 for stroke fonts and 1.26 otherwise. The Korean
        // fallback uses 1.18 with stroke fonts, so mixed runs differ in size only in that case.
        using var primaryFont = new SKFont(primaryTf, fontPx * (isStrokeFont ? 1.24f : 1.26f), scaleX, skewX);
        primaryFont.LinearMetrics = primaryFont.Subpixel = true;
        primaryFont.Edging = SKFontEdging.Antialias;
        // Synthetic emboldening applies only when bold is requested and the face's weight is below
        // 600, so a face that is already bold is not emboldened again.
        bool syntheticBold = ent.TextIsBold && primaryTf.FontWeight < 600;
        primaryFont.Embolden = syntheticBold;
        bool syntheticKorBold = ent.TextIsBold && korFont.FontWeight < 600;
        
        using var korFontInstance = new SKFont(korFont, fontPx * (isStrokeFont ? 1.18f : 1.26f), scaleX, skewX);
        korFontInstance.LinearMetrics = korFontInstance.Subpixel = true;
        korFontInstance.Edging = SKFontEdging.Antialias;
        korFontInstance.Embolden = syntheticKorBold;
        
        // Stacked fraction text is 44% of the main size with a floor of 2.2. For example, fontPx
        // 10 gives 4.4 and fontPx 4 gives 2.2.
        float stackFontPx = Math.Max(2.2f, fontPx * 0.44f);
        using var stackPrimaryFont = new SKFont(primaryTf, stackFontPx * (isStrokeFont ? 1.24f : 1.26f), scaleX, skewX);
        stackPrimaryFont.LinearMetrics = stackPrimaryFont.Subpixel = true;
        stackPrimaryFont.Edging = SKFontEdging.Antialias;
        stackPrimaryFont.Embolden = syntheticBold;
        using var stackKorFont = new SKFont(korFont, stackFontPx * (isStrokeFont ? 1.18f : 1.26f), scaleX, skewX);
        stackKorFont.LinearMetrics = stackKorFont.Subpixel = true;
        stackKorFont.Edging = SKFontEdging.Antialias;
        stackKorFont.Embolden = syntheticKorBold;
        
        // Draws runs on the Korean fallback face. It strokes outlines only in plot mode.
        using var textPaint = new SKPaint 
        { 
            Color = color, 
            IsAntialias = true, 
            Style = isPlotMode ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = isPlotMode ? Math.Clamp(fontPx * 0.024f, 0.45f, 1.25f) : 0f
        };
        
        // Outline widths scale with size and are clamped. For fontPx 20, a stroke font gets 0.9 on
        // screen and 1.64 in plot mode; other fonts get 0 on screen (fill only) and 0.44 in plot
        // mode.
        float primaryStroke = isStrokeFont
            ? (isPlotMode ? Math.Clamp(fontPx * 0.082f, 1.45f, 4.2f) : Math.Clamp(fontPx * 0.045f, 0.48f, 1.8f))
            : (isPlotMode ? Math.Clamp(fontPx * 0.022f, 0.40f, 1.15f) : 0f);
        float stackPrimaryStroke = isStrokeFont
            ? (isPlotMode ? Math.Clamp(stackFontPx * 0.082f, 1.1f, 3.0f) : Math.Clamp(stackFontPx * 0.045f, 0.36f, 1.35f))
            : (isPlotMode ? Math.Clamp(stackFontPx * 0.022f, 0.32f, 0.9f) : 0f);
            
        using var primaryTextPaint = new SKPaint 
        { 
            Color = color, 
            IsAntialias = true, 
            Style = (isStrokeFont || isPlotMode) ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = primaryStroke 
        };
        using var stackPrimaryTextPaint = new SKPaint 
        { 
            Color = color, 
            IsAntialias = true, 
            Style = (isStrokeFont || isPlotMode) ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = stackPrimaryStroke 
        };
        // Stroke-only paints for the vector symbols drawn by DrawFontTextRun. stackVectorPaint is
        // the thinner variant used for fraction rows.
        using var vectorGlyphPaint = new SKPaint 
        { 
            Color = color, 
            IsAntialias = true, 
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = isPlotMode ? Math.Clamp(fontPx * 0.095f, 1.5f, 3.8f) : Math.Clamp(fontPx * 0.088f, 0.9f, 2.6f)
        };
        using var stackVectorPaint = new SKPaint 
        { 
            Color = color, 
            IsAntialias = true, 
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = isPlotMode ? Math.Clamp(stackFontPx * 0.095f, 1.15f, 2.8f) : Math.Clamp(stackFontPx * 0.088f, 0.68f, 1.9f)
        };
        
        // Draws the horizontal bar of '/' stacks.
        using var vectorFractionLinePaint = new SKPaint 
        { 
            Color = color, 
            IsAntialias = true, 
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Clamp(fontPx * 0.062f, 0.65f, 1.8f) 
        };
        // Butt caps stop the underline from extending past the ends of the run.
        using var underlinePaint = new SKPaint 
        { 
            Color = color, 
            IsAntialias = true, 
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Butt,
            StrokeWidth = Math.Clamp(fontPx * 0.068f, 0.75f, 2.2f) 
        };
        
        string[] lines = ent.TextValue.Split('\n');
        float capHeight = fontPx * 0.94f;
        float lineSpacing = fontPx * 1.45f;
        
        // Vertical alignment sets the first baseline. Value 3 drops it by capHeight, 2 centers the
        // block, 1 lifts the block so the last baseline sits at -0.05*fontPx, and any other value
        // puts the first baseline at 0. For example, fontPx 10 with three lines and value 1 gives
        // spacing 14.5, first baseline -29.5 and last baseline -0.5.
        float startY = ent.TextVertAlign switch
        {
            3 => capHeight,
            2 => (capHeight - ((lines.Length - 1) * lineSpacing)) * 0.5f,
            1 => -((lines.Length - 1) * lineSpacing) - fontPx * 0.05f,
            _ => 0f
        };
        
        // Width of a plus sign in the stacked primary font. ParseLineSegments uses it to indent a
        // lone zero that sits over or under a signed value.
        float indentUnit = stackPrimaryFont.MeasureText("+", null);
        float stackLeadGap = fontPx * 0.08f;
        float stackTrailGap = fontPx * 0.04f;
        
        for(int li=0; li<lines.Length; li++)
        {
            string line = lines[li];
            // Empty lines are skipped but still take a line slot, because each baseline is
            // computed from the line index.
            if(string.IsNullOrEmpty(line)) continue;
            
            // All widths are measured during parsing. The drawing below only adds them up and
            // advances by them.
            var segments = ParseLineSegments(line, primaryTf, primaryFont, korFontInstance, stackPrimaryFont, stackKorFont, isStrokeFont, scaleX, indentUnit, stackLeadGap, stackTrailGap, ent.TextIsUnderlined);
            
            float blockWidth = 0f;
            foreach (var seg in segments)
                blockWidth += seg.Width;
            
            float startX = ent.TextHorizAlign switch
            {
                1 => -blockWidth * 0.5f,
                2 => -blockWidth,
                _ => 0f
            };
            
            float baselineY = startY + li * lineSpacing;
            
            foreach (var segment in segments)
            {
                if (!segment.IsStack)
                {
                    foreach (var run in segment.MainRuns)
                    {
                        // Primary runs use primaryTextPaint, which is thickened for stroke fonts;
                        // fallback runs use textPaint.
                        DrawFontTextRun(canvas, run, startX, baselineY, 
                                       run.UsePrimary ? primaryFont : korFontInstance, 
                                       scaleX, skewX, 
                                       run.UsePrimary ? primaryTextPaint : textPaint, vectorGlyphPaint, underlinePaint);
                        startX += run.Width;
                    }
                }
                else
                {
                    // Stacking fractions layout
                    float stackContentX = startX + stackLeadGap;
                    // The drawn width of the stack is the wider row plus its sign indent. The lead
                    // gap is added before it.
                    float usableStackWidth = Math.Max(segment.UpperWidth + segment.UpperIndent, segment.LowerWidth + segment.LowerIndent);
                    
                    // '/' stacks center each row within that width. '^' and '#' stacks left-align
                    // their rows, shifted by any sign indent.
                    float upperX = segment.StackSeparator == '/' ? (stackContentX + (usableStackWidth - segment.UpperWidth) * 0.5f) : (stackContentX + segment.UpperIndent);
                    float lowerX = segment.StackSeparator == '/' ? (stackContentX + (usableStackWidth - segment.LowerWidth) * 0.5f) : (stackContentX + segment.LowerIndent);
                    
                    // The upper row's baseline sits 0.58*fontPx above the line baseline, and the
                    // lower row's 0.02*fontPx below it.
                    float upperBaselineY = baselineY - fontPx * 0.58f;
                    float lowerBaselineY = baselineY + fontPx * 0.02f;
                    
                    float cursorUpper = upperX;
                    foreach (var run in segment.UpperRuns)
                    {
                        DrawFontTextRun(canvas, run, cursorUpper, upperBaselineY, 
                                       run.UsePrimary ? stackPrimaryFont : stackKorFont, 
                                       scaleX, skewX, 
                                       run.UsePrimary ? stackPrimaryTextPaint : textPaint, 
                                       stackVectorPaint, underlinePaint);
                        cursorUpper += run.Width;
                    }
                    
                    float cursorLower = lowerX;
                    foreach (var run in segment.LowerRuns)
                    {
                        DrawFontTextRun(canvas, run, cursorLower, lowerBaselineY, 
                                       run.UsePrimary ? stackPrimaryFont : stackKorFont, 
                                       scaleX, skewX, 
                                       run.UsePrimary ? stackPrimaryTextPaint : textPaint, 
                                       stackVectorPaint, underlinePaint);
                        cursorLower += run.Width;
                    }
                    
                    if (segment.StackSeparator == '/')
                    {
                        // Only '/' stacks draw a bar, placed 0.42*fontPx above the baseline and
                        // spanning the usable width.
                        float slashY = baselineY - fontPx * 0.42f;
                        canvas.DrawLine(stackContentX, slashY, stackContentX + usableStackWidth, slashY, vectorFractionLinePaint);
                    }
                    
                    // Advances by the full segment width from ParseLineSegments, which includes
                    // both gaps.
                    startX += segment.Width;
                }
            }
        }
    }
    
    /// <summary>
    /// Draws one run at pen position x on baseline y. Special glyphs are built from ovals, lines
    /// and paths sized from the font size and run.Width. Their upper points shift by height times
    /// -skewX so they lean like the sheared text. Other runs go through canvas.DrawText, and every
    /// branch then draws the underline if the run is marked.
    /// </summary>
    private static void DrawFontTextRun(
        SKCanvas canvas, 
        FontTextRun run, 
        float x, 
        float y, 
        SKFont font, 
        float scaleX,
        float skewX,
        SKPaint textPaint,
        SKPaint vectorPaint,
        SKPaint underlinePaint)
    {
        float fPx = font.Size;
        
        // Draws the underline 0.13 of the font size below the baseline, across run.Width. Runs 0.5
        // wide or narrower get no underline.
        void DrawUnderlineIfNeeded()
        {
            if (run.IsUnderlined && run.Width > 0.5f)
            {
                float lineY = y + fPx * 0.13f;
                canvas.DrawLine(x, lineY, x + run.Width, lineY, underlinePaint);
            }
        }
        
        // Draws a circle centered 0.36 of the font size above the baseline, shifted by the shear
        // at that height, with a diagonal slash through its center whose ends lie outside the
        // oval. The horizontal radius follows the width factor clamped to [0.75, 1.25].
        if (run.SpecialGlyph == CadSpecialGlyph.DiameterSymbol)
        {
            float slotW = run.Width;
            float cY = y - fPx * 0.36f;
            float rX = fPx * 0.255f;
            float rY = rX;
            float skewOffset = (fPx * 0.36f) * -skewX;
            float cX = x + slotW * 0.5f + skewOffset;
            float rxScaled = rY * Math.Clamp(scaleX, 0.75f, 1.25f);
            
            canvas.DrawOval(cX, cY, rxScaled, rY, vectorPaint);
            
            float dx = rxScaled * 1.48f * 0.52f;
            float dy = rY * 1.48f * 0.866f;
            canvas.DrawLine(cX - dx, cY + dy, cX + dx, cY - dy, vectorPaint);
            DrawUnderlineIfNeeded();
        }
        else if (run.SpecialGlyph == CadSpecialGlyph.CounterboreSymbol)
        {
            // Draws an open-topped rectangle: two stems at 14% and 86% of the slot width joined by
            // a bottom line, with the stem tops shifted by the shear.
            float slotW = run.Width;
            float symbolHeight = fPx * 0.62f;
            float yTop = y - symbolHeight;
            float yBottom = y - fPx * 0.04f;
            float topSkewOffset = symbolHeight * -skewX;
            float leftStemX = x + slotW * 0.14f;
            float rightStemX = x + slotW * 0.86f;
            
            using var path = new SKPath();
            path.MoveTo(leftStemX + topSkewOffset, yTop);
            path.LineTo(leftStemX, yBottom);
            path.LineTo(rightStemX, yBottom);
            path.LineTo(rightStemX + topSkewOffset, yTop);
            canvas.DrawPath(path, vectorPaint);
            DrawUnderlineIfNeeded();
        }
        else if (run.SpecialGlyph == CadSpecialGlyph.CountersinkSymbol)
        {
            // Draws a V whose arms start at the top at 12% and 88% of the slot width and meet at
            // the slot center just above the baseline.
            float slotW = run.Width;
            float symbolHeight = fPx * 0.60f;
            float yTop = y - symbolHeight;
            float yBottom = y - fPx * 0.04f;
            float topSkewOffset = symbolHeight * -skewX;
            float leftX = x + slotW * 0.12f + topSkewOffset;
            float rightX = x + slotW * 0.88f + topSkewOffset;
            float vertexX = x + slotW * 0.5f;
            
            using var path = new SKPath();
            path.MoveTo(leftX, yTop);
            path.LineTo(vertexX, yBottom);
            path.LineTo(rightX, yTop);
            canvas.DrawPath(path, vectorPaint);
            DrawUnderlineIfNeeded();
        }
        else if (run.SpecialGlyph == CadSpecialGlyph.DepthSymbol)
        {
            // Draws a top bar, a stem from its center down to the baseline, and an arrowhead at
            // the stem's bottom. The arrowhead's upper ends are sheared by their own height so the
            // whole symbol leans together.
            float slotW = run.Width;
            float symbolHeight = fPx * 0.68f;
            float yTop = y - symbolHeight;
            float yBottom = y - fPx * 0.02f;
            float topSkewOffset = symbolHeight * -skewX;
            
            float topLeftX = x + slotW * 0.14f + topSkewOffset;
            float topRightX = x + slotW * 0.86f + topSkewOffset;
            float stemTopX = x + slotW * 0.5f + topSkewOffset;
            float stemBottomX = x + slotW * 0.5f;
            
            float arrowLength = slotW * 0.24f;
            float arrowHeight = symbolHeight * 0.34f;
            float arrowShear = arrowHeight * -skewX;
            
            canvas.DrawLine(topLeftX, yTop, topRightX, yTop, vectorPaint);
            canvas.DrawLine(stemTopX, yTop, stemBottomX, yBottom, vectorPaint);
            
            using var arrowPath = new SKPath();
            arrowPath.MoveTo(stemBottomX - arrowLength + arrowShear, yBottom - arrowHeight);
            arrowPath.LineTo(stemBottomX, yBottom);
            arrowPath.LineTo(stemBottomX + arrowLength + arrowShear, yBottom - arrowHeight);
            canvas.DrawPath(arrowPath, vectorPaint);
            
            DrawUnderlineIfNeeded();
        }
        else
        {
            // Regular runs are drawn left-aligned at the pen position with the run's own font and
            // paint.
            canvas.DrawText(run.Text, x, y, SKTextAlign.Left, font, textPaint);
            DrawUnderlineIfNeeded();
        }
    }
    
    /// <summary>
    /// Cuts a line into plain and stacked segments using StackTokenRegex. A token runs from a
    /// backslash and S to the next ';'. The upper text comes before the first '^', '#' or '/' and
    /// the lower text after it. Text between tokens becomes plain segments measured with the main
    /// fonts; stack rows use the stack fonts and are never underlined. For example, "10\S+0.1^0;"
    /// gives a plain "10" followed by a '^' stack with upper "+0.1" and lower "0".
    /// </summary>
    private static List<CadLineSegment> ParseLineSegments(
        string line, 
        SKTypeface primaryTf, 
        SKFont primaryFont, 
        SKFont korFont, 
        SKFont stackPrimaryFont, 
        SKFont stackKorFont, 
        bool isStrokeFont,
        float scaleX,
        float signIndentUnit,
        float stackLeadGap,
        float stackTrailGap,
        bool defaultUnderlined = false)
    {
        var segments = new List<CadLineSegment>(2);
        // Fast path for a line with no \S or \s code: the whole line becomes one plain segment.
        if (!line.Contains(@"\S", StringComparison.OrdinalIgnoreCase))
        {
            var runs = SplitIntoFontRuns(line, primaryTf, primaryFont, korFont, isStrokeFont, scaleX, defaultUnderlined);
            float totalW = 0f;
            foreach (var run in runs) totalW += run.Width;
            segments.Add(new CadLineSegment { IsStack = false, StackSeparator = ' ', MainRuns = runs, UpperRuns = new List<FontTextRun>(), LowerRuns = new List<FontTextRun>(), Width = totalW });
            return segments;
        }
        
        int lastIndex = 0;
        foreach (Match m in StackTokenRegex.Matches(line))
        {
            if (m.Index > lastIndex)
            {
                var mainRuns = SplitIntoFontRuns(line.Substring(lastIndex, m.Index - lastIndex), primaryTf, primaryFont, korFont, isStrokeFont, scaleX, defaultUnderlined);
                float mainW = 0f;
                foreach (var run in mainRuns) mainW += run.Width;
                segments.Add(new CadLineSegment { IsStack = false, StackSeparator = ' ', MainRuns = mainRuns, UpperRuns = new List<FontTextRun>(), LowerRuns = new List<FontTextRun>(), Width = mainW });
            }
            
            // Rows are trimmed, so " +0.1 " is measured and drawn as "+0.1".
            string upperText = m.Groups[1].Value.Trim();
            char stackSep = m.Groups[2].Value.Length > 0 ? m.Groups[2].Value[0] : '^';
            string lowerText = m.Groups[3].Value.Trim();
            
            var upperRuns = SplitIntoFontRuns(upperText, primaryTf, stackPrimaryFont, stackKorFont, isStrokeFont, scaleX, false);
            var lowerRuns = SplitIntoFontRuns(lowerText, primaryTf, stackPrimaryFont, stackKorFont, isStrokeFont, scaleX, false);
            
            float uW = 0f;
            foreach (var run in upperRuns) uW += run.Width;
            float lW = 0f;
            foreach (var run in lowerRuns) lW += run.Width;
            
            float upperIndent = 0f;
            float lowerIndent = 0f;
            // In '^' and '#' stacks, a row that is exactly "0" facing a row that starts with + or
            // - is indented by one plus-sign width, so its digit lines up after the sign. '/'
            // stacks center their rows instead.
            if (stackSep != '/')
            {
                bool upperStartsSign = upperText.StartsWith('+') || upperText.StartsWith('-');
                bool lowerStartsSign = lowerText.StartsWith('+') || lowerText.StartsWith('-');
                if (upperText == "0" && lowerStartsSign) upperIndent = signIndentUnit;
                if (lowerText == "0" && upperStartsSign) lowerIndent = signIndentUnit;
            }
            
            // For example, with lead gap 0.8 and trail gap 0.4 (fontPx 10), an upper row of 12 and
            // a lower row of 5 with indent 2.5 give 0.8 + 12 + 0.4 = 13.2.
            float totalSegWidth = stackLeadGap + Math.Max(uW + upperIndent, lW + lowerIndent) + stackTrailGap;
            segments.Add(new CadLineSegment { IsStack = true, StackSeparator = stackSep, MainRuns = new List<FontTextRun>(), UpperRuns = upperRuns, LowerRuns = lowerRuns, Width = totalSegWidth, UpperWidth = uW, LowerWidth = lW, UpperIndent = upperIndent, LowerIndent = lowerIndent });
            
            lastIndex = m.Index + m.Length;
        }
        
        // Handles text after the last token. When \S appears but no token matches, for example
        // because there is no closing ';', this takes the whole line as plain text, code
        // characters included.
        if (lastIndex < line.Length)
        {
            var remainingRuns = SplitIntoFontRuns(line.Substring(lastIndex), primaryTf, primaryFont, korFont, isStrokeFont, scaleX, defaultUnderlined);
            float restW = 0f;
            foreach (var run in remainingRuns) restW += run.Width;
            segments.Add(new CadLineSegment { IsStack = false, StackSeparator = ' ', MainRuns = remainingRuns, UpperRuns = new List<FontTextRun>(), LowerRuns = new List<FontTextRun>(), Width = restW });
        }
        
        return segments;
    }
    
    /// <summary>
    /// Walks the text once, grouping consecutive characters that share a face choice, special-glyph
    /// kind and underline state into runs. Underline codes are consumed and never drawn: backslash
    /// L turns underline on, backslash l turns it off, and %%u or %%U toggles it; each flushes the
    /// pending run first. Null or empty text gives an empty list.
    /// </summary>
    private static List<FontTextRun> SplitIntoFontRuns(string line, SKTypeface primaryTf, SKFont primaryFont, SKFont korFont, bool isStrokeFont, float scaleX, bool defaultUnderlined = false)
    {
        static CadSpecialGlyph GetSpecialGlyph(char ch, bool strokeFont)
        {
            // Three code points map to the diameter symbol; each other symbol kind has a single
            // code point.
            if (ch is 'Ø' or 'ø' or '⌀') return CadSpecialGlyph.DiameterSymbol;
            if (ch == '⌴') return CadSpecialGlyph.CounterboreSymbol;
            if (ch == '⌵') return CadSpecialGlyph.CountersinkSymbol;
            if (ch == '↧') return CadSpecialGlyph.DepthSymbol;
            return CadSpecialGlyph.None;
        }
        
        var runs = new List<FontTextRun>(4);
        if (string.IsNullOrEmpty(line)) return runs;
        
        var sb = new StringBuilder();
        bool currentPrimary = true;
        CadSpecialGlyph currentSpecial = CadSpecialGlyph.None;
        bool currentUnderlined = defaultUnderlined;
        bool hasStartedRun = false;
        
        bool CanUsePrimary(char ch)
        {
            // Characters in the Hangul syllable, compatibility jamo and jamo blocks use the
            // primary face only when it is not a stroke font and has the glyph. ASCII characters
            // always use it, and any other character uses it when the face has a glyph.
            bool isKor = (ch >= '\uAC00' && ch <= '\uD7A3') || (ch >= '\u3130' && ch <= '\u318F') || (ch >= '\u1100' && ch <= '\u11FF');
            if (isKor) return !isStrokeFont && primaryTf.ContainsGlyph(ch);
            if (ch <= 127) return true;
            return primaryTf.ContainsGlyph(ch);
        }
        
        // Special runs get a fixed width per character, from the primary size and the width factor
        // clamped to [0.5, 1.8], because they are drawn as paths. For example, size 12.6 with
        // factor 1 gives 8.57 for a diameter run. Other runs are measured with their own font,
        // which already carries the width factor.
        void FlushBuffer()
        {
            if (sb.Length > 0)
            {
                string runText = sb.ToString();
                sb.Clear();
                
                float measured = currentSpecial switch
                {
                    CadSpecialGlyph.DiameterSymbol => (primaryFont.Size * 0.68f * Math.Clamp(scaleX, 0.5f, 1.8f)) * runText.Length,
                    CadSpecialGlyph.CounterboreSymbol => (primaryFont.Size * 0.72f * Math.Clamp(scaleX, 0.5f, 1.8f)) * runText.Length,
                    CadSpecialGlyph.CountersinkSymbol => (primaryFont.Size * 0.72f * Math.Clamp(scaleX, 0.5f, 1.8f)) * runText.Length,
                    CadSpecialGlyph.DepthSymbol => (primaryFont.Size * 0.68f * Math.Clamp(scaleX, 0.5f, 1.8f)) * runText.Length,
                    _ => (currentPrimary ? primaryFont : korFont).MeasureText(runText)
                };
                
                runs.Add(new FontTextRun 
                { 
                    Text = runText, 
                    UsePrimary = currentPrimary, 
                    Width = measured,
                    SpecialGlyph = currentSpecial,
                    IsUnderlined = currentUnderlined
                });
                // Resets the flag so the next character opens a new run with its own attributes.
                hasStartedRun = false;
            }
        }
        
        for (int k = 0; k < line.Length; k++)
        {
            // Underline codes are checked before the character is classified, so they never enter
            // a run.
            if (k + 1 < line.Length && line[k] == '\\' && (line[k + 1] == 'L' || line[k + 1] == 'l'))
            {
                FlushBuffer();
                currentUnderlined = (line[k + 1] == 'L');
                k++; // skip 'L' or 'l'
                continue;
            }
            if (k + 2 < line.Length && line[k] == '%' && line[k + 1] == '%' && (line[k + 2] == 'u' || line[k + 2] == 'U'))
            {
                FlushBuffer();
                currentUnderlined = !currentUnderlined;
                k += 2; // skip 'u'/'U'
                continue;
            }
            
            char ch = line[k];
            bool usePrimary = CanUsePrimary(ch);
            CadSpecialGlyph special = GetSpecialGlyph(ch, isStrokeFont);
            
            if (!hasStartedRun)
            {
                currentPrimary = usePrimary;
                currentSpecial = special;
                hasStartedRun = true;
                sb.Append(ch);
            }
            else if (usePrimary != currentPrimary || special != currentSpecial || special != CadSpecialGlyph.None)
            {
                // A new run starts when the face or symbol kind changes, and after every special
                // symbol. Each symbol run therefore holds one character, and its fixed width
                // matches one slot.
                FlushBuffer();
                currentPrimary = usePrimary;
                currentSpecial = special;
                hasStartedRun = true;
                sb.Append(ch);
            }
            else
            {
                sb.Append(ch);
            }
        }
        
        // Flushes the last pending run. Input made up only of underline codes yields no runs.
        FlushBuffer();
        return runs;
    }
}
