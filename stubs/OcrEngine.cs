// Stand-in for Windows.Media.Ocr, Windows' on-device OCR, for machines that lack it. It hands the
// reading on to Debian's tesseract-ocr through the `tesseract` command; tesseract's own
// TESSDATA_PREFIX points it at other language data.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr {
  public sealed class OcrEngine {
    OcrEngine(Language language) { RecognizerLanguage = language; }
    public Language RecognizerLanguage { get; }
    // Windows' own figure.
    public static uint MaxImageDimension { get { return 10000; } }

    // The installed tesseract languages that have a culture: "spa" becomes "es", "osd" is left out.
    public static IReadOnlyList<Language> AvailableRecognizerLanguages {
      get {
        var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
        var languages = new List<Language>();
        // The first line is a heading, each other line names one language.
        foreach (string code in Run("--list-langs", null).Skip(1)) {
          CultureInfo c = cultures.FirstOrDefault(x => x.ThreeLetterISOLanguageName == code.Trim());
          if (c != null) languages.Add(new Language(c, code.Trim()));
        }
        return languages;
      }
    }

    public static OcrEngine TryCreateFromLanguage(Language language) { return Create(language.LanguageTag); }
    // Null when the user's language is not installed, as on Windows.
    public static OcrEngine TryCreateFromUserProfileLanguages() {
      return Create(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
    }
    static OcrEngine Create(string tag) {
      Language l = AvailableRecognizerLanguages.FirstOrDefault(x => x.LanguageTag == tag);
      return l == null ? null : new OcrEngine(l);
    }

    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) {
      if (bitmap.Width > MaxImageDimension || bitmap.Height > MaxImageDimension) {
        return new TaskOperation<OcrResult>(Task.FromException<OcrResult>(new ArgumentException(
            "The picture is larger than MaxImageDimension: " + bitmap.Width + " x " + bitmap.Height)));
      }
      byte[] pixels = bitmap.Pixels;
      int width = bitmap.Width, height = bitmap.Height;
      string arguments = "stdin stdout -l " + RecognizerLanguage.Code;
      return new TaskOperation<OcrResult>(Task.Run(() =>
          new OcrResult(Run(arguments, ToPnm(pixels, width, height)))));
    }

    // Binary RGB PNM from the BGRA bytes, a format that tesseract reads from its standard input.
    static byte[] ToPnm(byte[] bgra, int width, int height) {
      byte[] head = Encoding.ASCII.GetBytes("P6\n" + width + " " + height + "\n255\n");
      var pnm = new byte[head.Length + width * height * 3];
      head.CopyTo(pnm, 0);
      for (int i = 0, j = head.Length; i < bgra.Length; i += 4, j += 3) {
        pnm[j] = bgra[i + 2]; pnm[j + 1] = bgra[i + 1]; pnm[j + 2] = bgra[i];
      }
      return pnm;
    }

    // Runs tesseract and gives the non-empty lines that it printed; a failure becomes an exception.
    static List<string> Run(string arguments, byte[] input) {
      var info = new ProcessStartInfo("tesseract", arguments) {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
      };
      using (Process p = Process.Start(info)) {
        // Both outputs are read alongside the input, so that no full pipe blocks tesseract.
        Task<string> output = p.StandardOutput.ReadToEndAsync();
        Task<string> error = p.StandardError.ReadToEndAsync();
        if (input != null) p.StandardInput.BaseStream.Write(input, 0, input.Length);
        p.StandardInput.Close();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + error.Result.Trim());
        return output.Result.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
      }
    }
  }

  public sealed class OcrResult {
    internal OcrResult(List<string> lines) { Lines = lines.Select(l => new OcrLine(l)).ToList(); }
    public IReadOnlyList<OcrLine> Lines { get; }
  }

  public sealed class OcrLine {
    internal OcrLine(string text) { Text = text; }
    public string Text { get; }
  }
}
