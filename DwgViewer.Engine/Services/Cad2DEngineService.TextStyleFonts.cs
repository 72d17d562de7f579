/*
 * Works out the font file, the slant angle in degrees and the bold flag for a text style, merging
 * the entity's own oblique angle, the style's settings and the style's XData records. An entity
 * slant takes priority over the style slant, and the style slant takes priority over the
 * flag-based default.
 */
using ACadSharp.Tables;
using ACadSharp.XData;

namespace DwgViewer.Engine.Services;

public sealed partial class Cad2DEngineService
{
    // TextStyle からフォントファイル・斜体角度・太字の有無を解決する。
    // XData の文字列・整数レコードも参照し、フラグ 0x1000000 で斜体、0x2000000 で太字とみなす
    private static (string fontFile, double obliqueAngle, bool isBold) ResolveTextStyleFontAndFlags(TextStyle style, double entityObliqueRad = 0.0)
    {
        string fontFile = style?.Filename ?? string.Empty;
        // Values within 0.0001 rad of zero count as no slant; for example, 0.2618 rad converts to
        // about 15.0 degrees.
        double obliqueAngle = Math.Abs(entityObliqueRad) > 0.0001
            ? entityObliqueRad * 180.0 / Math.PI
            : 0.0;
        bool isBold = false;

        if (style != null)
        {
            // The style's slant is read only when the entity gave none, so an entity value always
            // overrides it.
            if (Math.Abs(obliqueAngle) <= 0.0001 && Math.Abs(style.ObliqueAngle) > 0.0001)
            {
                obliqueAngle = style.ObliqueAngle * 180.0 / Math.PI;
            }

            // The flag word starts from the style's TrueType value so that XData integers are
            // combined with it.
            int fontFlags = (int)style.TrueType;

            // ExtendedData（XData）のフォントファイル文字列は、フォントファイル未設定時にのみ使用
            if (style.ExtendedData != null)
            {
                foreach (var appGroup in style.ExtendedData)
                {
                    var data = appGroup.Value;
                    if (data?.Records == null) continue;

                    foreach (var record in data.Records)
                    {
                        if (record is ExtendedDataString strRecord && !string.IsNullOrWhiteSpace(strRecord.Value))
                        {
                            if (string.IsNullOrWhiteSpace(fontFile)) 
                            {
                                // The first non-blank string found across all groups is kept,
                                // trimmed; later strings are ignored.
                                fontFile = strRecord.Value.Trim();
                            }
                        }
                        else if (record is ExtendedDataInteger32 intRecord)
                        {
                            // Every 32-bit integer record is ORed in, so duplicates are harmless
                            // and any group may set the slant or bold bit.
                            fontFlags |= intRecord.Value;
                        }
                    }
                }
            }

            // 斜体フラグ 0x1000000 による斜体角度の補完
            if (Math.Abs(obliqueAngle) <= 0.0001 && (fontFlags & 0x1000000) != 0)
            {
                // This runs after the entity and style angles are checked, so it never replaces an
                // explicit slant.
                obliqueAngle = 15.0;
            }

            // フラグ 0x2000000 で太字
            if ((fontFlags & 0x2000000) != 0)
            {
                isBold = true;
            }
        }

        // For a null style, the result is an empty font file, the entity angle and false.
        return (fontFile, obliqueAngle, isBold);
    }
}
