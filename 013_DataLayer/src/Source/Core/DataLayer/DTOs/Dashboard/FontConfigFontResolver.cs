using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PdfSharpCore.Fonts;

namespace DataLayer.DTOs.Dashboard
{
    /// <summary>
    /// Finds the fonts of PDF documents through fontconfig (fc-match), taking the best-matching TrueType file:
    /// the Windows fonts the documents name (Arial, ...) are not installed under Mono, and the PDF renderer reads only TrueType.
    /// </summary>
    public class FontConfigFontResolver : IFontResolver
    {
        public string DefaultFontName => "DejaVu Sans";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var pattern = familyName + (isBold ? ":bold" : string.Empty) + (isItalic ? ":italic" : string.Empty);
            var startInfo = new ProcessStartInfo("fc-match", $"-s -f \"%{{file}}\\n\" \"{pattern}\"") { RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = Process.Start(startInfo))
            {
                var file = process.StandardOutput.ReadToEnd().Split('\n').FirstOrDefault(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase));
                process.WaitForExit();
                return file == null ? null : new FontResolverInfo(file);
            }
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}
