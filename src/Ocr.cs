using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace HeyShot {
  // OCR con el Windows.Media.Ocr de la propia máquina. Nada se envía a ningún sitio
  // y no descarga nada. Reescala la imagen, sin superar el límite máximo del propio
  // OCR, y luego mejora el contraste si con eso no basta.
  static class Ocr {
    static OcrEngine engine;
    static OcrEngine Engine {
      get {
        if (engine == null) {
          // Si hay un idioma de OCR español instalado lo usamos; si no, se usan
          // los idiomas del perfil de usuario de Windows.
          foreach (Windows.Globalization.Language l in OcrEngine.AvailableRecognizerLanguages) {
            // The first installed Spanish variant wins, whatever its region.
            if (l.LanguageTag.StartsWith("es", StringComparison.OrdinalIgnoreCase)) { engine = OcrEngine.TryCreateFromLanguage(l); break; }
          }
          if (engine == null) engine = OcrEngine.TryCreateFromUserProfileLanguages();
        }
        return engine;
      }
    }
    public static string LanguageName { get { return Engine == null ? "no disponible" : Engine.RecognizerLanguage.DisplayName; } }

    // Primer paso: ¿da algo el OCR tal cual (reescalado sin más)?
    public static async Task<string> RecognizeAsync(Bitmap source) {
      // The caller's bitmap is disposed here, so the caller must not use it afterwards.
      using (source) {
        OcrEngine e = Engine;
        if (e == null) throw new InvalidOperationException("Windows no tiene ningún idioma de OCR instalado.");
        Bitmap bmp = Prepare(source, (int)OcrEngine.MaxImageDimension);
        try {
          string text = await Recognize(e, bmp);
          // Si no ha leído nada, mejora el contraste y vuelve a intentar.
          if (text.Length == 0) {
            // Alters `bmp` in place, so the second attempt sees only the enhanced image.
            Enhance(bmp);
            text = await Recognize(e, bmp);
          }
          return text;
        } finally { bmp.Dispose(); }
      }
    }

    static async Task<string> Recognize(OcrEngine e, Bitmap bmp) {
      SoftwareBitmap sb = ToSoftwareBitmap(bmp);
      try {
        OcrResult result = await AsTask(e.RecognizeAsync(sb));
        var lines = new List<string>();
        foreach (OcrLine line in result.Lines) lines.Add(NormalizeLine(line.Text.Trim()));
        return string.Join(Environment.NewLine, lines).Trim();
      } finally { sb.Dispose(); }
    }

    static readonly Regex NumericLike = new Regex(@"^[0-9OoIl|.,\-/:$]+$");
    static readonly Regex HasDigit = new Regex(@"[0-9]");

    // Si una línea es numérica (dinero, fecha) convierte los caracteres que se
    // confunden con dígitos: O/o->0; I/l/|->1
    public static string NormalizeLine(string line) {
      string compact = Regex.Replace(line, @"\s+", "");
      // Requires at least one real digit, so a line made only of letters like "Oil" is left alone.
      // A numeric line comes back without spaces: "l2.5OO" becomes "12.500" and "1 234" becomes
      // "1234".
      if (compact.Length == 0 || !NumericLike.IsMatch(compact) || !HasDigit.IsMatch(compact)) return line;
      var sb = new StringBuilder(compact.Length);
      foreach (char c in compact) {
        if (c == 'O' || c == 'o') sb.Append('0');
        else if (c == 'I' || c == 'l' || c == '|') sb.Append('1');
        else sb.Append(c);
      }
      return sb.ToString();
    }

    // Reescala la imagen a un tamaño con el que el OCR da buenos resultados:
    // si la imagen es pequeña la amplía más (hasta x4), y en ningún caso supera
    // el máximo que admite el OCR.
    static Bitmap Prepare(Bitmap src, int maxDim) {
      // Smaller images get more enlargement, for example height 60 gives x4 and a 40-pixel border.
      // The loop below lowers the scale until the longest side fits under the OCR maximum.
      int scale = src.Height < 80 ? 4 : src.Height < 250 ? 3 : 2;
      while (scale > 1 && (Math.Max(src.Width, src.Height) + 20) * scale > maxDim) scale--;
      int pad = 10 * scale;
      int nw = src.Width * scale, nh = src.Height * scale;
      var bmp = new Bitmap(nw + pad * 2, nh + pad * 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      using (Graphics g = Graphics.FromImage(bmp)) {
        // The border takes the top-left pixel's colour so it blends with the background and adds
        // no false edges.
        g.Clear(src.GetPixel(0, 0));
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(src, new Rectangle(pad, pad, nw, nh));
      }
      return bmp;
    }

    // Mejora de contraste: pasa a gris y estira el histograma (quitando el 1 % de
    // valores a cada extremo). Si la imagen es mayormente oscura, la invierte.
    static void Enhance(Bitmap bmp) {
      var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
      var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite,
          System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      int total = bmp.Width * bmp.Height;
      // The buffer is tightly packed, width*4 bytes per row. Rows are copied one by one because
      // Stride may include padding.
      var buffer = new byte[total * 4];
      for (int y = 0; y < bmp.Height; y++)
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, buffer, y * bmp.Width * 4, bmp.Width * 4);
      var hist = new int[256];
      long sum = 0;
      for (int i = 0; i < buffer.Length; i += 4) {
        // Pixels are stored B,G,R,A, so blue weighs 29, green 150 and red 77. The weights add up
        // to 256, so shifting by 8 keeps gray in 0..255. Only byte 0 holds gray until the stretch
        // loop writes all three channels.
        int gray = (buffer[i] * 29 + buffer[i + 1] * 150 + buffer[i + 2] * 77) >> 8;
        buffer[i] = (byte)gray; hist[gray]++; sum += gray;
      }
      int low = 0, high = 255, acc = 0;
      while (low < 255 && (acc += hist[low]) < total / 100) low++;
      acc = 0;
      while (high > 0 && (acc += hist[high]) < total / 100) high--;
      // Keeps `high - low` at least 1, so the division below never divides by zero, even on a
      // single-colour image.
      if (high <= low) { high = Math.Min(255, low + 1); low = high - 1; }
      // A mean below 128 means mostly dark, usually light text on a dark background. Inverting it
      // gives dark text on light.
      bool invert = sum / total < 128;
      for (int i = 0; i < buffer.Length; i += 4) {
        int v = (buffer[i] - low) * 255 / (high - low);
        v = Math.Max(0, Math.Min(255, v));
        if (invert) v = 255 - v;
        buffer[i] = buffer[i + 1] = buffer[i + 2] = (byte)v; buffer[i + 3] = 255;
      }
      for (int y = 0; y < bmp.Height; y++)
        System.Runtime.InteropServices.Marshal.Copy(buffer, y * bmp.Width * 4, data.Scan0 + y * data.Stride, bmp.Width * 4);
      bmp.UnlockBits(data);
    }

    static SoftwareBitmap ToSoftwareBitmap(Bitmap bmp) {
      var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
      // The premultiplied format matches BitmapAlphaMode.Premultiplied below. Enhance sets alpha
      // to 255, so the pixel values do not change.
      var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
          System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
      var buffer = new byte[bmp.Width * bmp.Height * 4];
      try {
        for (int y = 0; y < bmp.Height; y++) {
          System.Runtime.InteropServices.Marshal.Copy(
              data.Scan0 + y * data.Stride, buffer, y * bmp.Width * 4, bmp.Width * 4);
        }
      } finally { bmp.UnlockBits(data); }
      var writer = new DataWriter();
      writer.WriteBytes(buffer);
      IBuffer buf = writer.DetachBuffer();
      return SoftwareBitmap.CreateCopyFromBuffer(
          buf, BitmapPixelFormat.Bgra8, bmp.Width, bmp.Height, BitmapAlphaMode.Premultiplied);
    }

    /// <summary>
    /// Wraps a WinRT async operation as a Task. An error becomes the task's exception, and any
    /// other non-completed status cancels it.
    /// </summary>
    internal static Task<T> AsTask<T>(Windows.Foundation.IAsyncOperation<T> op) {
      var tcs = new TaskCompletionSource<T>();
      op.Completed = (info, status) => {
        if (status == Windows.Foundation.AsyncStatus.Completed) tcs.TrySetResult(info.GetResults());
        else if (status == Windows.Foundation.AsyncStatus.Error) tcs.TrySetException(info.ErrorCode);
        else tcs.TrySetCanceled();
      };
      return tcs.Task;
    }
  }
}
