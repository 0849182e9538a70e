// Stand-in for MAUI's MediaPicker (Microsoft.Maui.Media) and FileResult (Microsoft.Maui.Storage): there is no camera and
// no gallery; a taken or picked photo is the next file path that a caller of the stand-in queued in MediaPicker.Photos
// (none queued: the user cancelled, null).
using System.Collections.Concurrent;

namespace Microsoft.Maui.Storage
{
    public class FileResult
    {
        public FileResult(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }
}

namespace Microsoft.Maui.Media
{
    using Microsoft.Maui.Storage;

    public class MediaPickerOptions
    {
        public string? Title { get; set; }
    }

    public interface IMediaPicker
    {
        bool IsCaptureSupported { get; }
        Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null);
        Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null);
    }

    public static class MediaPicker
    {
        sealed class Picker : IMediaPicker
        {
            public bool IsCaptureSupported => true;
            public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Next();
            public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Next();

            static Task<FileResult?> Next() =>
                Task.FromResult(Photos.TryDequeue(out var path) ? new FileResult(path) : null);
        }

        /// <summary>Stand-in only: paths of the photos that the next takes/picks return, in order.</summary>
        public static ConcurrentQueue<string> Photos { get; } = new();

        public static IMediaPicker Default { get; } = new Picker();
        public static bool IsCaptureSupported => Default.IsCaptureSupported;
        public static Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Default.PickPhotoAsync(options);
        public static Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Default.CapturePhotoAsync(options);
    }
}
