/*
 * Checks the Ocr class end to end: pictures are drawn in memory by Draw, passed to
 * Ocr.RecognizeAsync, and the text it returns is compared with what was drawn. NormalizeLine is
 * tested on its own with sample lines. The last test runs the example program under mono in a
 * child process, with a fresh temporary language data folder and an English profile.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace HeyShot {
  public class OcrTests {
    // Black text on white, one line every 36 pixels.
    static Bitmap Draw(int width, int height, params string[] lines) {
      var bmp = new Bitmap(width, height);
      using (Graphics g = Graphics.FromImage(bmp))
      using (var font = new Font("DejaVu Sans", 20)) {
        g.Clear(Color.White);
        // Line i is drawn at y = 10 + 36i, so with two lines the second starts at y = 46.
        for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 10, 10 + i * 36);
      }
      return bmp;
    }

    [Fact]
    public async Task ReadsTheLinesAndMendsTheNumericOne() {
      // "l2.5OO" has letters in place of digits, and the expected "12.500" shows that line mended,
      // while "Importe total" is kept as read.
      string text = await Ocr.RecognizeAsync(Draw(400, 100, "Importe total", "l2.5OO"));
      Assert.Equal("Importe total" + Environment.NewLine + "12.500", text);
    }

    [Fact]
    public void NamesTheInstalledSpanish() {
      Assert.Equal("Spanish", Ocr.LanguageName);
    }

    [Theory]
    [InlineData("$ lI|.5Oo", "$111.500")]
    [InlineData("Oil", "Oil")]
    [InlineData("Total 1O", "Total 1O")]
    [InlineData("", "")]
    public void NormalizesOnlyNumericLines(string line, string expected) {
      Assert.Equal(expected, Ocr.NormalizeLine(line));
    }

    // Nothing is read, so Enhance runs on a single colour, where its stretch has no range.
    [Fact]
    public async Task ReadsNothingFromABlankPicture() {
      Assert.Equal("", await Ocr.RecognizeAsync(Draw(200, 80)));
    }

    // Scaled x4 with its border it would be 10040 pixels wide, past the engine's 10000.
    [Fact]
    public async Task ReadsAWideLowPictureWithinTheEngineMaximum() {
      Assert.Equal("Total a pagar", await Ocr.RecognizeAsync(Draw(2490, 60, "Total a pagar")));
    }

    // The example, run with a language data folder of its own and an English user profile.
    [Theory]
    [InlineData(false, 1, "no disponible", "idioma de OCR instalado")]
    [InlineData(true, 0, "English", "Importe total")]
    public void ChoosesTheLanguageFromTheInstalledData(bool english, int exitCode, string language, string said) {
      string tessdata = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
      try {
        // Without this copy the folder holds no language, so the example must exit with 1.
        if (english) File.Copy("/usr/share/tesseract-ocr/5/tessdata/eng.traineddata", Path.Combine(tessdata, "eng.traineddata"));
        string picture = Path.Combine(tessdata, "factura.png");
        using (Bitmap bmp = Draw(400, 100, "Importe total", "l2.5OO")) bmp.Save(picture);
        var info = new ProcessStartInfo("mono", "Example.exe \"" + picture + "\"") {
          UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
          WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        };
        info.EnvironmentVariables["TESSDATA_PREFIX"] = tessdata;
        info.EnvironmentVariables["LANG"] = "en_US.UTF-8";
        // LC_ALL would take precedence over LANG, so it is removed and the profile language comes
        // from LANG.
        info.EnvironmentVariables.Remove("LC_ALL");
        using (Process p = Process.Start(info)) {
          // Both streams are joined, so the expected text is found whichever one the example wrote
          // it to.
          string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
          p.WaitForExit();
          Assert.Equal(exitCode, p.ExitCode);
          Assert.Contains("Idioma del OCR: " + language, output);
          Assert.Contains(said, output);
        }
      } finally { Directory.Delete(tessdata, true); }
    }
  }
}
