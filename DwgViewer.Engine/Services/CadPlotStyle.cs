/*
 * Builds and serves shared static registries of plot style tables, which turn an entity's colour
 * index or named style into a printed colour and line weight. On first use, EnsureInitialized
 * registers hard-coded tables, lets bundled or locally found files replace them by name, adds a
 * markup-preserving clone of the default table and orders the catalog. Files are parsed by
 * checking a text header, inflating the rest and reading brace-delimited blocks into per-colour or
 * per-name entries. ResolveEntityPlotAppearance looks up an entry and then applies the object
 * colour, grayscale, screening and line weight rules in turn.
 */
using System.Collections.Concurrent;
using System.Text;
using System.IO.Compression;
using System.Reflection;
using System.Globalization;
using SkiaSharp;
using DwgViewer.Engine.Models;

namespace DwgViewer.Engine.Services
{
    /// <summary>
    /// One pen setting. R, G and B apply only when UseObjectColor is false. A ScreeningPercent
    /// below 100 fades the colour toward white. A LineWeightMm of about zero makes resolution fall
    /// back to the entity's own weight.
    /// </summary>
    public sealed class CadPlotStyleEntry
    {
        public string Name { get; set; } = string.Empty;
        public bool UseObjectColor { get; set; }
        public bool ConvertToGrayscale { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public float LineWeightMm { get; set; }
        public int ScreeningPercent { get; set; } = 100;
    }

    /// <summary>
    /// A colour-indexed table fills AciEntries. A named table (IsStb) fills NamedEntries and uses
    /// AciToNamedStyleMap to pick a style when an entity names none. EnsureInitialized turns
    /// PreserveUserMarkupColor on for the markup clone.
    /// </summary>
    public sealed class CadPlotStyleTable
    {
        public string FileName { get; set; } = "GALLARIO.ctb";
        public string DisplayName { get; set; } = "GALLARIO.ctb (사내 표준 CTB)";
        public bool IsStb { get; set; }
        public bool PreserveUserMarkupColor { get; set; }
        
        public string DisplayText => DisplayName;

        /// <summary>
        /// Indexed by colour number. Slot 0 is not read by ResolveEntityPlotAppearance, which
        /// clamps indexes to 1 through 255.
        /// </summary>
        public CadPlotStyleEntry[] AciEntries { get; } = new CadPlotStyleEntry[256];
        public Dictionary<string, CadPlotStyleEntry> NamedEntries { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string[] AciToNamedStyleMap { get; } = new string[256];

        /// <summary>
        /// Every slot starts as solid black at 0.15 mm, mapped to Style_1, so a parsed file that
        /// omits some colours still leaves usable entries.
        /// </summary>
        public CadPlotStyleTable()
        {
            for (int i = 0; i < 256; i++)
            {
                AciEntries[i] = new CadPlotStyleEntry { Name = $"Color_{i}", UseObjectColor = false, R = 0, G = 0, B = 0, ScreeningPercent = 100, LineWeightMm = 0.15f };
                AciToNamedStyleMap[i] = "Style_1";
            }
        }

        public override string ToString() => DisplayName;
    }

    public static class CadPlotStyleService
    {
        public const string MarkupHighlightStyleKey = "GALLARIO_Markup_Highlight.ctb";

        /// <summary>
        /// Keyed case-insensitively by file name or by the markup key. A later registration under
        /// the same name replaces the earlier table.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CadPlotStyleTable> LoadedTables = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Display order, rebuilt from LoadedTables by RebuildOrderedCatalog; external loads append
        /// to it.
        /// </summary>
        private static readonly List<CadPlotStyleTable> OrderedCatalog = new List<CadPlotStyleTable>();
        private static readonly object InitLock = new();
        private static bool _isInitialized;

        /// <summary>
        /// Widths in millimetres, indexed by the lineweight number in a plot style block. Each
        /// parsed file gets its own copy, which its custom_lineweight_table block may overwrite
        /// slot by slot.
        /// </summary>
        private static readonly float[] DefaultCustomLineweightsMm =  
        {
            0.00f, 0.05f, 0.09f, 0.10f, 0.13f, 0.15f, 0.18f, 0.20f, 0.25f, 0.30f,
            0.35f, 0.40f, 0.45f, 0.50f, 0.53f, 0.60f, 0.65f, 0.70f, 0.80f, 0.90f,
            1.00f, 1.06f, 1.20f, 1.40f, 1.58f, 2.00f, 2.11f
        };

        /// <summary>
        /// Returns the catalog list itself rather than a copy, so tables loaded later appear in it.
        /// </summary>
        public static IReadOnlyList<CadPlotStyleTable> GetAvailablePlotStyles()
        {
            EnsureInitialized();
            return OrderedCatalog;
        }

        public static CadPlotStyleTable GetPlotStyleTable(string fileNameOrKey)
        {
            EnsureInitialized();
            // Unknown or blank keys fall back to GALLARIO.ctb, and failing that to the first
            // catalog entry. The built-ins always register GALLARIO.ctb, so the fallback exists
            // once initialised.
            if (!string.IsNullOrWhiteSpace(fileNameOrKey) && LoadedTables.TryGetValue(fileNameOrKey.Trim(), out var table))
            {
                return table;
            }
            return LoadedTables.TryGetValue("GALLARIO.ctb", out var fallback) ? fallback : OrderedCatalog[0];
        }

        /// <summary>
        /// Registers the table under its bare file name, replacing any table of that name for later
        /// GetPlotStyleTable calls. Initialisation runs first, so the built-in registration cannot
        /// overwrite it afterwards. A missing file, a failed header or inflate check, or any
        /// exception all yield null.
        /// </summary>
        public static CadPlotStyleTable? LoadExternalPlotStyleFile(string filePath)
        {
            EnsureInitialized();
            if (!File.Exists(filePath)) return null;
            try
            {
                byte[] raw = File.ReadAllBytes(filePath);
                string fileName = Path.GetFileName(filePath);
                var loaded = ParsePiaPlotStyleBytes(fileName, GetKoreanDisplayName(fileName), raw);
                if (loaded != null)
                {
                    LoadedTables[fileName] = loaded;
                    if (!OrderedCatalog.Any(x => x.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        OrderedCatalog.Add(loaded);
                    }
                    return loaded;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Double-checked locking. The unlocked test skips the lock once initialisation is done,
        /// and the second test stops a thread that waited on the lock from initialising again.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_isInitialized) return;
            lock (InitLock)
            {
                if (_isInitialized) return;
                // The order matters. Built-ins go first, so a bundled file with the same name
                // overwrites them. The markup clone is made afterwards, so it copies whichever
                // GALLARIO.ctb won. The catalog is rebuilt last, so it includes the clone.
                RegisterBuiltInGallarioAndAcadDefaults();
                LoadBundledPlotStyleFiles();
                
                // Create build-in virtual markup table instance link
                if (LoadedTables.TryGetValue("GALLARIO.ctb", out var gallarioTable))
                {
                    // The clone is a deep copy, so setting PreserveUserMarkupColor on it leaves
                    // the plain GALLARIO.ctb untouched.
                    var markupClone = ClonePlotStyleTable(gallarioTable, MarkupHighlightStyleKey, "GALLARIO.ctb + 검도 마크업 컬러 강조");
                    markupClone.PreserveUserMarkupColor = true;
                    LoadedTables[MarkupHighlightStyleKey] = markupClone;
                }

                RebuildOrderedCatalog();
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Known names come first in a fixed order, skipping any that were never registered. Every
        /// other table follows in LoadedTables enumeration order, deduplicated by comparing
        /// FileName against the key.
        /// </summary>
        private static void RebuildOrderedCatalog()
        {
            OrderedCatalog.Clear();
            string[] preferredOrder =
            {
                "GALLARIO.ctb", MarkupHighlightStyleKey, "GALLARIO_Logo.ctb", "GALLARIO.stb",
                "monochrome.ctb", "monochrome.stb", "acad.ctb", "acad.stb",
                "Grayscale.ctb", "Autodesk-MONO.stb", "Autodesk-Color.stb",
                "Screening 100%.ctb", "Screening 75%.ctb", "Screening 50%.ctb", "Screening 25%.ctb",
                "DWF Virtual Pens.ctb", "Fill Patterns.ctb"
            };
            foreach (string key in preferredOrder)
            {
                if (LoadedTables.TryGetValue(key, out var t)) OrderedCatalog.Add(t);
            }
            foreach (var kv in LoadedTables)
            {
                if (!OrderedCatalog.Any(x => x.FileName.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)))
                    OrderedCatalog.Add(kv.Value);
            }
        }

        /// <summary>
        /// For each known name, the bytes come from the first source found: a file in
        /// Assets/PlotStyles under the app base directory, then an embedded resource whose name
        /// ends with the file name, then a recursive search of a folder under roaming application
        /// data. Only a successful parse replaces a table, so a failed file leaves the built-in
        /// table (if any) in place.
        /// </summary>
        private static void LoadBundledPlotStyleFiles()
        {
            string[] bundledFiles = { "GALLARIO.ctb", "GALLARIO_Logo.ctb", "GALLARIO.stb", "acad.ctb", "acad.stb", "Autodesk-Color.stb", "Autodesk-MONO.stb", "DWF Virtual Pens.ctb", "Fill Patterns.ctb", "Grayscale.ctb", "monochrome.ctb", "monochrome.stb", "Screening 100%.ctb", "Screening 75%.ctb", "Screening 50%.ctb", "Screening 25%.ctb" };
            string assetFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "PlotStyles");
            string autodeskAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk");
            
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] manifestNames = asm.GetManifestResourceNames();

            foreach (string fileName in bundledFiles)
            {
                byte[]? rawBytes = null;
                string localPath = Path.Combine(assetFolder, fileName);
                if (File.Exists(localPath))
                {
                    rawBytes = File.ReadAllBytes(localPath);
                }
                else
                {
                    string? resName = manifestNames.FirstOrDefault(r => r.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
                    if (resName != null)
                    {
                        using Stream? stream = asm.GetManifestResourceStream(resName);
                        if (stream != null)
                        {
                            using var ms = new MemoryStream();
                            stream.CopyTo(ms);
                            rawBytes = ms.ToArray();
                        }
                    }
                }

                // The recursive search can throw on unreadable subfolders. The exception is
                // swallowed and this name falls through with no bytes.
                if (rawBytes == null && Directory.Exists(autodeskAppDataFolder))
                {
                    try
                    {
                        string? sysMatch = Directory.EnumerateFiles(autodeskAppDataFolder, fileName, SearchOption.AllDirectories).FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(sysMatch) && File.Exists(sysMatch))
                        {
                            rawBytes = File.ReadAllBytes(sysMatch);
                        }
                    }
                    catch { }
                }

                // Inputs of 64 bytes or fewer are skipped before parsing.
                if (rawBytes != null && rawBytes.Length > 64)
                {
                    var parsed = ParsePiaPlotStyleBytes(fileName, GetKoreanDisplayName(fileName), rawBytes);
                    if (parsed != null)
                    {
                        LoadedTables[fileName] = parsed;
                    }
                }
            }
        }

        /// <summary>
        /// Known names get a descriptive label. Any other name, including two of the bundled files,
        /// is shown as the bare file name.
        /// </summary>
        private static string GetKoreanDisplayName(string fileName) => fileName switch
        {
            "GALLARIO.ctb" => "GALLARIO.ctb (사내 표준 CTB — 색상별 선굵기·흑백)",
            "GALLARIO_Logo.ctb" => "GALLARIO_Logo.ctb (사내 표준 + 로고 컬러)",
            "GALLARIO.stb" => "GALLARIO.stb (사내 표준 명명된 스타일 STB)",
            "monochrome.ctb" => "monochrome.ctb (AutoCAD 기본 흑백 CTB)",
            "monochrome.stb" => "monochrome.stb (AutoCAD 기본 흑백 STB)",
            "acad.ctb" => "acad.ctb (AutoCAD 원본 컬러 CTB)",
            "acad.stb" => "acad.stb (AutoCAD 원본 컬러 STB)",
            "Grayscale.ctb" => "Grayscale.ctb (회색조 명암 출력)",
            "Autodesk-MONO.stb" => "Autodesk-MONO.stb (단색 STB)",
            "Autodesk-Color.stb" => "Autodesk-Color.stb (컬러 STB)",
            "Screening 100%.ctb" => "Screening 100%.ctb (농도 100%)",
            "Screening 75%.ctb" => "Screening 75%.ctb (농도 75%)",
            "Screening 50%.ctb" => "Screening 50%.ctb (농도 50%)",
            "Screening 25%.ctb" => "Screening 25%.ctb (농도 25%)",
            _ => fileName
        };

        /// <summary>
        /// Returns null unless the header text starts with PIAFILEVERSION_2.0. The table counts as
        /// named when the file has a .stb extension or the header contains an STBVER or TTBVER
        /// marker.
        /// </summary>
        public static CadPlotStyleTable? ParsePiaPlotStyleBytes(string fileName, string displayName, byte[] rawBytes)
        {
            if (rawBytes.Length <= 62) return null;
            string asciiHeader = Encoding.ASCII.GetString(rawBytes, 0, Math.Min(60, rawBytes.Length));
            if (!asciiHeader.StartsWith("PIAFILEVERSION_2.0", StringComparison.OrdinalIgnoreCase)) return null;

            bool isStb = fileName.EndsWith(".stb", StringComparison.OrdinalIgnoreCase) ||
                         asciiHeader.Contains("STBVER", StringComparison.OrdinalIgnoreCase) ||
                         asciiHeader.Contains("TTBVER", StringComparison.OrdinalIgnoreCase);

            string decodedPayload;
            try
            {
                // Bytes after the first 62 are read as a raw Deflate stream of UTF-8 text. Any
                // decode failure returns null instead of a partial table.
                using var ms = new MemoryStream(rawBytes, 62, rawBytes.Length - 62);
                using var ds = new DeflateStream(ms, CompressionMode.Decompress);
                using var sr = new StreamReader(ds, Encoding.UTF8);
                decodedPayload = sr.ReadToEnd();
            }
            catch { return null; }

            var table = new CadPlotStyleTable { FileName = fileName, DisplayName = displayName, IsStb = isStb };
            // A per-file copy, so one file's custom_lineweight_table never changes the shared
            // defaults or another table's widths.
            var customLwTable = (float[])DefaultCustomLineweightsMm.Clone();

            var lines = decodedPayload.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string parseMode = string.Empty;
            int targetPlotStyleNo = -1;
            var currentProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Line-by-line state machine. A name followed by { selects custom_lineweight_table,
            // aci_table or plot_style. Inside plot_style, a numeric name followed by { opens one
            // style, whose key=value lines collect in currentProps until its closing brace.
            for (int idx = 0; idx < lines.Length; idx++)
            {
                string line = lines[idx].Trim();
                if (string.IsNullOrEmpty(line)) continue;

                if (line.EndsWith('{'))
                {
                    string blockName = line[..^1].Trim();
                    if (blockName.Equals("custom_lineweight_table", StringComparison.OrdinalIgnoreCase) ||
                        blockName.Equals("aci_table", StringComparison.OrdinalIgnoreCase) ||
                        blockName.Equals("plot_style", StringComparison.OrdinalIgnoreCase))
                    {
                        parseMode = blockName.ToLowerInvariant();
                        targetPlotStyleNo = -1;
                    }
                    else if (parseMode == "plot_style")
                    {
                        if (int.TryParse(blockName, out int pNo))
                        {
                            targetPlotStyleNo = pNo;
                            currentProps.Clear();
                        }
                    }
                }
                else if (line == "}")
                {
                    // A closing brace while a numbered style is open applies and ends that style.
                    // Any other closing brace, such as the one ending plot_style itself, leaves
                    // block mode.
                    if (parseMode == "plot_style" && targetPlotStyleNo >= 0)
                    {
                        ApplyParsedPlotStyleBlock(table, targetPlotStyleNo, currentProps, customLwTable, fileName);
                        targetPlotStyleNo = -1;
                        currentProps.Clear();
                    }
                    else
                    {
                        parseMode = string.Empty;
                    }
                }
                else
                {
                    int sep = line.IndexOf('=');
                    if (sep > 0)
                    {
                        string key = line[..sep].Trim();
                        string val = line[(sep + 1)..].Trim().TrimStart('"');

                        if (parseMode == "custom_lineweight_table")
                        {
                            // Slots beyond the 27 default widths are ignored. Widths are parsed
                            // with the invariant culture, so a decimal point works under any
                            // locale.
                            if (int.TryParse(key, out int slot) && slot >= 0 && slot < customLwTable.Length &&
                                float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                            {
                                customLwTable[slot] = v;
                            }
                        }
                        else if (parseMode == "aci_table")
                        {
                            // Keys are zero-based, so key 0 fills colour 1 and key 254 fills
                            // colour 255. Key 255 and above are dropped, which leaves slot 0 at
                            // its default.
                            if (int.TryParse(key, out int zeroBasedAci) && zeroBasedAci >= 0 && zeroBasedAci < 255)
                            {
                                table.AciToNamedStyleMap[zeroBasedAci + 1] = val;
                            }
                        }
                        else if (parseMode == "plot_style" && targetPlotStyleNo >= 0)
                        {
                            currentProps[key] = val;
                        }
                    }
                }
            }
            return table;
        }

        /// <summary>
        /// Turns one numbered style's properties into an entry. Missing or unparsable values
        /// default to color_policy 1, color -1, screen 100 and lineweight index 0, and screen is
        /// clamped to 0 through 100. A named table stores the entry by name, so a later block with
        /// the same name wins. A colour table stores block n at colour n + 1.
        /// </summary>
        private static void ApplyParsedPlotStyleBlock(CadPlotStyleTable table, int zeroBasedIndex, Dictionary<string, string> props, float[] lwTable, string fileName)
        {
            string name = props.TryGetValue("name", out var n) ? n : $"Color_{zeroBasedIndex + 1}";
            int colorPolicy = props.TryGetValue("color_policy", out var cp) && int.TryParse(cp, out int parsedCp) ? parsedCp : 1;
            int colorVal = props.TryGetValue("color", out var cv) && int.TryParse(cv, out int parsedCv) ? parsedCv : -1;
            int screen = props.TryGetValue("screen", out var sc) && int.TryParse(sc, out int parsedSc) ? Math.Clamp(parsedSc, 0, 100) : 100;
            int lwIndex = props.TryGetValue("lineweight", out var lw) && int.TryParse(lw, out int parsedLw) ? parsedLw : 0;

            // A colour value of -1, or the other sentinel, means use the object colour, except in
            // tables whose file name contains monochrome.
            bool isObjColorValue = colorVal == -1 || colorVal == unchecked((int)0xC3FFFFFF);
            bool useObjColor = !fileName.Contains("monochrome", StringComparison.OrdinalIgnoreCase) && isObjColorValue;
            // Grayscale applies to every entry of a file whose name contains Grayscale. It also
            // applies to object-colour entries whose color_policy has the 2 bit set.
            bool graysc = fileName.Contains("Grayscale", StringComparison.OrdinalIgnoreCase) || (useObjColor && (colorPolicy & 2) != 0);

            byte r = 0, g = 0, b = 0;
            if (!useObjColor)
            {
                // In a monochrome table the object-colour value stays black.
                int rgb = isObjColorValue ? 0 : colorVal;
                // The value is read as RGB in its low 24 bits. For example, 0x00FF8000 gives R
                // 255, G 128, B 0.
                r = (byte)((rgb >> 16) & 0xFF);
                g = (byte)((rgb >> 8) & 0xFF);
                b = (byte)(rgb & 0xFF);
            }

            // Index 0 and out-of-range indexes give 0 mm, which ResolveEntityPlotAppearance treats
            // as having no table weight. For example, index 9 reads 0.30 mm from the default
            // widths.
            float resolvedLw = (lwIndex > 0 && lwIndex < lwTable.Length) ? lwTable[lwIndex] : 0f;
            var styleEntry = new CadPlotStyleEntry
            {
                Name = name,
                UseObjectColor = useObjColor,
                ConvertToGrayscale = graysc,
                R = r, G = g, B = b,
                ScreeningPercent = screen,
                LineWeightMm = resolvedLw
            };

            if (table.IsStb)
            {
                table.NamedEntries[name] = styleEntry;
            }
            else if (zeroBasedIndex >= 0 && zeroBasedIndex < 255)
            {
                table.AciEntries[zeroBasedIndex + 1] = styleEntry;
            }
        }

        /// <summary>
        /// Hard-coded tables registered before any file is read, so each name here exists even when
        /// no file can be found or parsed. Bundled files with the same names replace them
        /// afterwards.
        /// </summary>
        private static void RegisterBuiltInGallarioAndAcadDefaults()
        {
            var gallarioDefault = new CadPlotStyleTable { FileName = "GALLARIO.ctb", DisplayName = GetKoreanDisplayName("GALLARIO.ctb"), IsStb = false };
            for (int i = 1; i <= 255; i++)
            {
                var e = gallarioDefault.AciEntries[i];
                e.UseObjectColor = false;
                e.R = 0; e.G = 0; e.B = 0;
                e.ScreeningPercent = 100;
                
                // 사내 CTB 규격: 1,4,5,6,7번색=0.30mm, 2번색=0.40mm, 3번색=0.45mm, 나머지=0.10mm(Fine)
                if (i == 1 || i == 4 || i == 5 || i == 6 || i == 7)
                    e.LineWeightMm = 0.30f;
                else if (i == 2)
                    e.LineWeightMm = 0.40f;
                else if (i == 3)
                    e.LineWeightMm = 0.45f;
                else
                    e.LineWeightMm = 0.10f;

                // Colours 150 and 177 print in the given RGB instead of black, keeping the line
                // weights set above.
                if (i == 150) { e.R = 186; e.G = 172; e.B = 186; }
                if (i == 177) { e.R = 128; e.G = 128; e.B = 128; }
            }
            LoadedTables["GALLARIO.ctb"] = gallarioDefault;

            // The logo variant is a deep copy of the default table with colours 5 and 41 printed
            // in colour. All line weights stay the same.
            var gallarioLogo = ClonePlotStyleTable(gallarioDefault, "GALLARIO_Logo.ctb", GetKoreanDisplayName("GALLARIO_Logo.ctb"));
            gallarioLogo.AciEntries[5].R = 0; gallarioLogo.AciEntries[5].G = 0; gallarioLogo.AciEntries[5].B = 255;
            gallarioLogo.AciEntries[41].R = 255; gallarioLogo.AciEntries[41].G = 223; gallarioLogo.AciEntries[41].B = 127;
            LoadedTables["GALLARIO_Logo.ctb"] = gallarioLogo;

            var gallarioStb = new CadPlotStyleTable { FileName = "GALLARIO.stb", DisplayName = GetKoreanDisplayName("GALLARIO.stb"), IsStb = true };
            // Normal uses the object colour at 0 mm, so it keeps the drawing's own colour and
            // weight. The colour map built below points no colour at it.
            gallarioStb.NamedEntries["Normal"]  = new CadPlotStyleEntry { Name = "Normal", UseObjectColor = true, LineWeightMm = 0.00f };
            gallarioStb.NamedEntries["Style_1"] = new CadPlotStyleEntry { Name = "Style_1", UseObjectColor = false, R = 0, G = 0, B = 0, LineWeightMm = 0.10f }; 
            gallarioStb.NamedEntries["Style_2"] = new CadPlotStyleEntry { Name = "Style_2", UseObjectColor = false, R = 0, G = 0, B = 0, LineWeightMm = 0.30f }; 
            gallarioStb.NamedEntries["Style_3"] = new CadPlotStyleEntry { Name = "Style_3", UseObjectColor = false, R = 128, G = 128, B = 128, LineWeightMm = 0.10f }; 
            // Colour 3 maps to Style_2 and colour 177 to Style_3. Every other colour, and slot 0
            // from the constructor, maps to Style_1.
            for (int i = 1; i <= 255; i++) gallarioStb.AciToNamedStyleMap[i] = (i == 3) ? "Style_2" : (i == 177) ? "Style_3" : "Style_1";
            LoadedTables["GALLARIO.stb"] = gallarioStb;

            var acadMono = new CadPlotStyleTable { FileName = "monochrome.ctb", DisplayName = GetKoreanDisplayName("monochrome.ctb"), IsStb = false };
            // Every colour prints black at 0 mm, so line weights come from the drawing when they
            // are shown.
            for (int i = 1; i <= 255; i++) acadMono.AciEntries[i] = new CadPlotStyleEntry { Name = $"Color_{i}", UseObjectColor = false, R = 0, G = 0, B = 0, LineWeightMm = 0f };
            LoadedTables["monochrome.ctb"] = acadMono;

            var acadColor = new CadPlotStyleTable { FileName = "acad.ctb", DisplayName = GetKoreanDisplayName("acad.ctb"), IsStb = false };
            // Both this table and the grayscale one keep object colours, and the grayscale table
            // also converts them to grey.
            for (int i = 1; i <= 255; i++) acadColor.AciEntries[i] = new CadPlotStyleEntry { Name = $"Color_{i}", UseObjectColor = true, LineWeightMm = 0f };
            LoadedTables["acad.ctb"] = acadColor;

            var gray = new CadPlotStyleTable { FileName = "Grayscale.ctb", DisplayName = GetKoreanDisplayName("Grayscale.ctb"), IsStb = false };
            for (int i = 1; i <= 255; i++) gray.AciEntries[i] = new CadPlotStyleEntry { Name = $"Color_{i}", UseObjectColor = true, ConvertToGrayscale = true, LineWeightMm = 0f };
            LoadedTables["Grayscale.ctb"] = gray;
        }

        /// <summary>
        /// Deep copy: every entry is recreated, so changing the clone's entries or flags leaves the
        /// source untouched. PreserveUserMarkupColor is copied from the source, not reset.
        /// </summary>
        private static CadPlotStyleTable ClonePlotStyleTable(CadPlotStyleTable src, string newFileName, string newDisplayName)
        {
            var c = new CadPlotStyleTable { FileName = newFileName, DisplayName = newDisplayName, IsStb = src.IsStb, PreserveUserMarkupColor = src.PreserveUserMarkupColor };
            for (int i = 0; i < 256; i++)
            {
                var s = src.AciEntries[i];
                c.AciEntries[i] = new CadPlotStyleEntry { Name = s.Name, UseObjectColor = s.UseObjectColor, ConvertToGrayscale = s.ConvertToGrayscale, R = s.R, G = s.G, B = s.B, ScreeningPercent = s.ScreeningPercent, LineWeightMm = s.LineWeightMm };
                c.AciToNamedStyleMap[i] = src.AciToNamedStyleMap[i];
            }
            foreach (var kv in src.NamedEntries)
            {
                c.NamedEntries[kv.Key] = new CadPlotStyleEntry { Name = kv.Value.Name, UseObjectColor = kv.Value.UseObjectColor, ConvertToGrayscale = kv.Value.ConvertToGrayscale, R = kv.Value.R, G = kv.Value.G, B = kv.Value.B, ScreeningPercent = kv.Value.ScreeningPercent, LineWeightMm = kv.Value.LineWeightMm };
            }
            return c;
        }

        /// <summary>
        /// Returns the printed colour and the line weight in millimetres for one entity. On the pen
        /// path, the colour is chosen first, then turned grey, then screened toward white.
        /// </summary>
        public static (SKColor Color, float LineWeightMm) ResolveEntityPlotAppearance(CadRenderEntity ent, CadPlotStyleTable plotTable, bool showLineWeights)
        {
            // User-created entities under a markup table skip the pens and keep their own colour,
            // except that near-white (every channel above 235) becomes black. Their width is at
            // least 0.25 mm when weights are shown, and a fixed 0.22 mm otherwise.
            if (plotTable.PreserveUserMarkupColor && ent.IsUserCreated)
            {
                byte red = ent.ColorR;
                byte green = ent.ColorG;
                byte blue = ent.ColorB;

                bool userMarkupIsWhite = red > 235 && green > 235 && blue > 235;

                if (userMarkupIsWhite)
                {
                    red = 0;
                    green = 0;
                    blue = 0;
                }

                float lw = showLineWeights ? Math.Max(0.25f, ent.LineWeightMm) : 0.22f;
                return (new SKColor(red, green, blue), lw);
            }

            // Indexes outside 1 to 255 are clamped. For example, 0 reads colour 1's entry and 256
            // reads colour 255's.
            int aci = Math.Clamp((int)ent.AciColorIndex, 1, 255);
            var entry = (CadPlotStyleEntry?)null;

            if (plotTable.IsStb)
            {
                string activeStyleName = ent.PlotStyleName;
                // The entity's own style name is used only when it names an entry in this table. A
                // blank, ByLayer, ByBlock or unknown name falls back to the style mapped from the
                // entity's colour.
                if (string.IsNullOrWhiteSpace(activeStyleName) || activeStyleName.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) || activeStyleName.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) || !plotTable.NamedEntries.ContainsKey(activeStyleName))
                {
                    activeStyleName = plotTable.AciToNamedStyleMap[aci];
                }
                if (!plotTable.NamedEntries.TryGetValue(activeStyleName, out entry))
                {
                    // If the mapped name is missing too, the first named entry is taken. With no
                    // named entries at all, entry stays null, and the object-colour branch below
                    // runs with screening 100 and the fallback weight.
                    entry = plotTable.NamedEntries.Values.FirstOrDefault();
                }
            }
            else
            {
                entry = plotTable.AciEntries[aci];
            }

            byte cr, cg, cb;
            if (entry == null || entry.UseObjectColor)
            {
                // Object colours that are colour 7, or nearly white (every channel above 225), are
                // printed black.
                bool forceBlack = ent.AciColorIndex == 7 || (ent.ColorR > 225 && ent.ColorG > 225 && ent.ColorB > 225);
                cr = forceBlack ? (byte)0 : ent.ColorR;
                cg = forceBlack ? (byte)0 : ent.ColorG;
                cb = forceBlack ? (byte)0 : ent.ColorB;
            }
            else
            {
                cr = entry.R; cg = entry.G; cb = entry.B;
            }

            if (entry?.ConvertToGrayscale == true)
            {
                // Luma weights 0.299, 0.587 and 0.114. For example, pure red (255,0,0) gives grey
                // 76.
                byte gray = (byte)Math.Clamp((int)(cr * 0.299 + cg * 0.587 + cb * 0.114), 0, 255);
                cr = gray; cg = gray; cb = gray;
            }

            int scr = entry?.ScreeningPercent ?? 100;
            if (scr < 100)
            {
                // Screening blends toward white. At 50%, a black channel becomes 255 - 255 × 0.5 =
                // 127.5, which Math.Round's default to-even rounding turns into 128.
                double factor = Math.Clamp(scr / 100.0, 0.0, 1.0);
                cr = (byte)Math.Round(255.0 - ((255.0 - cr) * factor));
                cg = (byte)Math.Round(255.0 - ((255.0 - cg) * factor));
                cb = (byte)Math.Round(255.0 - ((255.0 - cb) * factor));
            }

            // When line weights are hidden, every entity on this path is drawn at 0.25 mm.
            // Otherwise, a table width of 0.001 mm or less counts as absent. The entity's width
            // then applies with a 0.18 mm floor, so 0.13 mm becomes 0.18 mm.
            float finalLw = 0.25f; 
            if (showLineWeights)
            {
                // 명명된 스타일/CTB 컬러 테이블에 기재된 선굵기가 있으면 절대 우선 적용, 없을 때만 도면 원본 선굵기 폴백
                finalLw = (entry != null && entry.LineWeightMm > 0.001f) ? entry.LineWeightMm : Math.Max(0.18f, ent.LineWeightMm);
            }

            return (new SKColor(cr, cg, cb), finalLw);
        }
    }
}
