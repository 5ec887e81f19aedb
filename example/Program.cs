using System;
using System.Drawing;

namespace HeyShot {
  // Ejemplo: nombra el idioma del OCR y muestra el texto de cada imagen que se le pasa.
  static class Program {
    static int Main(string[] args) {
      try {
        Console.WriteLine("Idioma del OCR: " + Ocr.LanguageName);
        foreach (string path in args) {
          Console.WriteLine(path + ":");
          Console.WriteLine(Ocr.RecognizeAsync(new Bitmap(path)).GetAwaiter().GetResult());
        }
        return 0;
      } catch (Exception ex) {
        Console.Error.WriteLine(ex.Message);
        return 1;
      }
    }
  }
}
