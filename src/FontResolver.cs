/*
 * Supplies PDFsharp with one font: the family "Segoe UI" resolves to a single regular face, read
 * from the system Fonts folder's segoeui.ttf for every request.
 */
using PdfSharp.Fonts;
using System.IO;

public class FontResolver : IFontResolver
{
    public byte[] GetFont(string faceName)
    {
        return File.ReadAllBytes(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            "segoeui.ttf"));
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        if (familyName.Equals("Segoe UI", StringComparison.OrdinalIgnoreCase))
            return new FontResolverInfo("SegoeUI#Regular");

        return null;
    }
}
