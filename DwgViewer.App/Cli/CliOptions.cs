/*
 * Turns the command-line arguments into one options object. Parse walks the array once: flags set
 * the mode, the file list, the PDF-conversion settings and the window flags. A flag that takes a
 * value consumes the next element. Bare arguments that do not start with a dash become file paths.
 * After the walk, conversion mode takes the first file as input if none was given and derives a
 * default PDF output path. Paths pass through NormalizePath, and AddCandidatePath drops blanks and
 * case-insensitive duplicates.
 */
using System.IO;
using DwgViewer.Engine.Common;

namespace DwgViewer.App.Cli;

/// <summary>
/// Electron UI가 WPF 프로세스를 실행할 때 넘기는 인자 집합입니다.
/// </summary>
public sealed class CliOptions
{
    /// <summary>
    /// After Parse this holds only "edit" or "view"; a --mode value other than view, viewer or
    /// readonly falls back to "edit".
    /// </summary>
    public string Mode { get; set; } = "edit";

    /// <summary>
    /// Keeps command-line order with the first occurrence of each path; Parse uses element 0 as the
    /// conversion input when --input is missing.
    /// </summary>
    public List<string> FilePaths { get; } = new();

    public bool IsReadOnlyViewerMode =>
        string.Equals(Mode, "view", StringComparison.OrdinalIgnoreCase);

    // PDF 변환 배치(BAT) 자동 실행 연동 옵션 그룹
    public bool IsConvertPdf { get; set; }
    /// <summary>
    /// A full path when set by Parse; in conversion mode it is filled from FilePaths[0] if -i was
    /// not given.
    /// </summary>
    public string? InputPath { get; set; }
    /// <summary>
    /// When conversion is on, with an input but no output, Parse sets this to the input's name plus
    /// .pdf in the default local save folder. For example, C:\x\plan.dwg gives plan.pdf there.
    /// </summary>
    public string? OutputPath { get; set; }
    public string CtbName { get; set; } = "monochrome.ctb";
    /// <summary>
    /// Parse produces only "A4" or "A3": --paper a4 gives A4, and --paper Letter gives A3.
    /// </summary>
    public string PaperSize { get; set; } = "A3";
    /// <summary>
    /// Stored lower-cased as given, with no check against known values; the same holds for
    /// MultiSheetMode.
    /// </summary>
    public string LandscapeMode { get; set; } = "auto";
    public string MultiSheetMode { get; set; } = "auto";

    /// <summary>
    /// 새 WPF 창을 강제합니다.
    /// </summary>
    public bool ForceNewWindow { get; set; }

    /// <summary>
    /// 화면 검증 결과 출력 폴더입니다. 지정하면 <see cref="ForceNewWindow"/>도 켜집니다.
    /// null이면 검증 모드가 아닙니다.
    /// </summary>
    public string? VerifyUiOutputFolder { get; set; }

    /// <summary>
    /// Later flags override earlier ones, so "--view --edit" ends in edit mode. A value flag at the
    /// end of the array with nothing after it is ignored. A null or empty array returns the
    /// defaults.
    /// </summary>
    public static CliOptions Parse(string[] args)
    {
        var options = new CliOptions();
        if (args == null || args.Length == 0)
        {
            return options;
        }

        for (var i = 0; i < args.Length; i++)
        {
            // Null and whitespace elements are skipped. The trimmed, lower-cased form drives
            // matching, so " -F " still counts as the file flag.
            var current = args[i]?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(current))
            {
                continue;
            }

            var lower = current.ToLowerInvariant();
            switch (lower)
            {
                case "--mode":
                case "-m":
                    if (i + 1 < args.Length)
                    {
                        // ++i consumes the value, so the loop does not read it again as a separate
                        // argument.
                        var modeValue = args[++i].Trim().ToLowerInvariant();
                        options.Mode = modeValue is "view" or "viewer" or "readonly" ? "view" : "edit";
                    }
                    break;

                case "--view":
                case "--readonly":
                    options.Mode = "view";
                    break;

                case "--edit":
                    options.Mode = "edit";
                    break;

                case "--file":
                case "-f":
                    if (i + 1 < args.Length)
                    {
                        AddCandidatePath(options.FilePaths, args[++i]);
                    }
                    break;

                case "--convert-pdf":
                    options.IsConvertPdf = true;
                    break;

                case "-i":
                case "--input":
                    if (i + 1 < args.Length)
                    {
                        options.InputPath = NormalizePath(args[++i]);
                    }
                    break;

                case "-o":
                case "--output":
                    if (i + 1 < args.Length)
                    {
                        options.OutputPath = NormalizePath(args[++i]);
                    }
                    break;

                case "--ctb":
                case "--plot-style":
                    if (i + 1 < args.Length)
                    {
                        options.CtbName = args[++i].Trim();
                    }
                    break;

                case "--paper":
                    if (i + 1 < args.Length)
                    {
                        var paperVal = args[++i].Trim().ToUpperInvariant();
                        options.PaperSize = paperVal == "A4" ? "A4" : "A3";
                    }
                    break;

                case "--landscape":
                    if (i + 1 < args.Length)
                    {
                        options.LandscapeMode = args[++i].Trim().ToLowerInvariant();
                    }
                    break;

                case "--multi-sheet":
                    if (i + 1 < args.Length)
                    {
                        options.MultiSheetMode = args[++i].Trim().ToLowerInvariant();
                    }
                    break;

                case "--new-window":
                    options.ForceNewWindow = true;
                    break;

                case "--verify-ui":
                    if (i + 1 < args.Length)
                    {
                        // A verification folder also forces a new window. Without a following
                        // folder neither option is set.
                        options.VerifyUiOutputFolder = NormalizePath(args[++i]);
                        options.ForceNewWindow = true;
                    }
                    break;

                default:
                    // Unknown dashed arguments are dropped. Anything else is treated as a file
                    // path, e.g. a bare C:\plans\a.dwg.
                    if (!current.StartsWith('-'))
                    {
                        AddCandidatePath(options.FilePaths, current);
                    }
                    break;
            }
        }

        // Lets "--convert-pdf a.dwg" work without -i.
        if (options.IsConvertPdf && string.IsNullOrWhiteSpace(options.InputPath) && options.FilePaths.Count > 0)
        {
            options.InputPath = options.FilePaths[0];
        }

        if (options.IsConvertPdf && !string.IsNullOrWhiteSpace(options.InputPath) && string.IsNullOrWhiteSpace(options.OutputPath))
        {
            var docName = Path.GetFileNameWithoutExtension(options.InputPath);
            options.OutputPath = Path.Combine(SafeCadFileHelper.GetDefaultLocalSaveDirectory(), docName + ".pdf");
        }

        return options;
    }

    private static void AddCandidatePath(List<string> list, string rawPath)
    {
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        // A case-insensitive match keeps only the first of "C:\A.dwg" and "c:\a.dwg".
        if (!list.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(normalized);
        }
    }

    private static string NormalizePath(string rawPath)
    {
        // Strips surrounding spaces and quotes, so "C:\my plans\a.dwg" in quotes becomes C:\my
        // plans\a.dwg. GetFullPath then resolves relative paths against the current directory.
        var trimmed = rawPath.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(trimmed);
        }
        catch
        {
            // If GetFullPath rejects the text, the trimmed text is kept as is instead of failing
            // the whole parse.
            return trimmed;
        }
    }
}
