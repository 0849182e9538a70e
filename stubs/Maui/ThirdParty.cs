// Stand-in for the MAUI add-on packages PocketTime uses: BarcodeScanning.Native.Maui (camera view and its results, no
// camera), XCalendar.Core (calendar model) and PureWeen.Maui.FixesAndWorkarounds (an iOS-only keyboard fix: nothing to do).
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace BarcodeScanning
{
    public enum BarcodeFormats { None = 0, All = 524288 }

    public enum BarcodeTypes { Unknown, Text, Url, Product }

    public class BarcodeResult
    {
        public string RawValue { get; init; } = "";
        public string DisplayValue { get; init; } = "";
        public BarcodeFormats BarcodeFormat { get; init; }
        public BarcodeTypes BarcodeType { get; init; }
    }

    public class OnDetectionFinishedEventArg : EventArgs
    {
        public BarcodeResult[] BarcodeResults { get; init; } = [];
    }

    public class CameraView : View
    {
        public event EventHandler<OnDetectionFinishedEventArg>? OnDetectionFinished;

        public bool CameraEnabled { get => Get(false); set => Set(value); }
        public bool TorchOn { get => Get(false); set => Set(value); }

        /// <summary>Stand-in only: what the camera would report after a scan.</summary>
        public void SendDetectionFinished(params BarcodeResult[] results)
            => OnDetectionFinished?.Invoke(this, new OnDetectionFinishedEventArg { BarcodeResults = results });
    }
}

namespace XCalendar.Core.Models
{
    public class CalendarDay { }

    /// <summary>
    /// Empty here, unlike XCalendar's Calendar, which holds the days and the navigated and selected
    /// dates.
    /// </summary>
    public class Calendar<TCalendarDay> where TCalendarDay : CalendarDay, new() { }
}

namespace XCalendar.Core.Enums
{
    /// <summary>Only here so that the namespace exists (PocketTime imports it, uses none of it).</summary>
    public enum NavigationTimeUnit { Day, Week, Month, Year }
}

namespace Maui.FixesAndWorkarounds
{
    public static class HostExtensions
    {
        public static MauiAppBuilder ConfigureKeyboardAutoScroll(this MauiAppBuilder builder) => builder;
    }
}
