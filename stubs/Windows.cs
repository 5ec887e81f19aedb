// Stand-in for the parts of Windows' OCR API (WinRT) that src/Ocr.cs calls, for machines that
// lack it. OcrEngine.cs beside it hands the reading on to tesseract.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Foundation {
  public enum AsyncStatus { Started, Completed, Canceled, Error }
  public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> info, AsyncStatus status);

  public interface IAsyncOperation<T> {
    AsyncOperationCompletedHandler<T> Completed { get; set; }
    Exception ErrorCode { get; }
    T GetResults();
  }

  // An operation over a task. The handler is called once, even when it is set after the task ended.
  sealed class TaskOperation<T> : IAsyncOperation<T> {
    readonly Task<T> task;
    AsyncOperationCompletedHandler<T> completed;
    internal TaskOperation(Task<T> task) { this.task = task; }
    public AsyncOperationCompletedHandler<T> Completed {
      get { return completed; }
      set {
        completed = value;
        task.ContinueWith(t => value(this, t.IsFaulted ? AsyncStatus.Error
            : t.IsCanceled ? AsyncStatus.Canceled : AsyncStatus.Completed));
      }
    }
    public Exception ErrorCode { get { return task.Exception == null ? null : task.Exception.InnerException; } }
    public T GetResults() { return task.GetAwaiter().GetResult(); }
  }
}

namespace Windows.Globalization {
  public sealed class Language {
    internal Language(System.Globalization.CultureInfo culture, string code) {
      LanguageTag = culture.Name;
      DisplayName = culture.DisplayName;
      Code = code;
    }
    public string LanguageTag { get; }
    public string DisplayName { get; }
    // tesseract's name for the language's data, such as "spa".
    internal string Code { get; }
  }
}

namespace Windows.Storage.Streams {
  public interface IBuffer { }
  sealed class ByteBuffer : IBuffer { internal byte[] Bytes; }

  public sealed class DataWriter {
    MemoryStream stream = new MemoryStream();
    public void WriteBytes(byte[] value) { stream.Write(value, 0, value.Length); }
    // Hands over what was written and starts again empty.
    public IBuffer DetachBuffer() {
      var buffer = new ByteBuffer { Bytes = stream.ToArray() };
      stream = new MemoryStream();
      return buffer;
    }
  }
}

namespace Windows.Graphics.Imaging {
  public enum BitmapPixelFormat { Bgra8 = 87 }
  public enum BitmapAlphaMode { Premultiplied }

  public sealed class SoftwareBitmap : IDisposable {
    internal byte[] Pixels;
    internal int Width, Height;
    // Only Bgra8 is known here, so the pixels are kept as the BGRA bytes they came as.
    public static SoftwareBitmap CreateCopyFromBuffer(Windows.Storage.Streams.IBuffer source,
        BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha) {
      byte[] bytes = ((Windows.Storage.Streams.ByteBuffer)source).Bytes;
      return new SoftwareBitmap { Pixels = (byte[])bytes.Clone(), Width = width, Height = height };
    }
    public void Dispose() { Pixels = null; }
  }
}
