/*
 * Usage events of the program (camera, broadcast, update, tools, analysis), each written through
 * log4net as one line: the event name followed by key=value pairs.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using log4net;

namespace LiveView.Infrastructure.Logging
{
    public static class StructuredLog
    {
        /// <summary>
        /// One logger, named StructuredLog, is shared by every event method, so log4net
        /// configuration can pick out these lines by that logger name.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("StructuredLog");

        public static void FullscreenActivated() => Write(nameof(FullscreenActivated));

        public static void FrameCopied() => Write(nameof(FrameCopied));

        public static void FrameSaved(bool withMeasurements) => Write(nameof(FrameSaved), "withMeasurements", withMeasurements);

        public static void BroadcastingStarted() => Write(nameof(BroadcastingStarted));

        /// <summary>
        /// The duration is rounded to one decimal of a second, so 12.345 s is written as
        /// durationSeconds=12.3, with a dot in every culture because Format uses the invariant
        /// culture.
        /// </summary>
        public static void BroadcastingStopped(TimeSpan duration, uint frames, ulong bytes) =>
            Write(nameof(BroadcastingStopped), "durationSeconds", Math.Round(duration.TotalSeconds, 1), "frames", frames, "bytes", bytes);

        public static void QrCodeShown() => Write(nameof(QrCodeShown));

        public static void CalibrationCompleted() => Write(nameof(CalibrationCompleted));

        public static void BrightnessChanged() => Write(nameof(BrightnessChanged));

        public static void PresetChanged() => Write(nameof(PresetChanged));

        public static void ExpertSettingsOpened() => Write(nameof(ExpertSettingsOpened));

        public static void AreaMeasurementActivated() => Write(nameof(AreaMeasurementActivated));

        public static void LengthMeasurementActivated() => Write(nameof(LengthMeasurementActivated));

        public static void LicenseFailed(string serial) => Write(nameof(LicenseFailed), "serial", serial);

        /// <summary>
        /// The Size is split into separate width and height fields, so each can be matched as a
        /// plain number.
        /// </summary>
        public static void CameraConnected(Size size, string model, string serial) =>
            Write(nameof(CameraConnected), "width", size.Width, "height", size.Height, "model", model, "serial", serial);

        public static void FailedSetPixelFormat(string model, string serial, string pixelFormat) =>
            Write(nameof(FailedSetPixelFormat), "model", model, "serial", serial, "pixelFormat", pixelFormat);

        public static void CameraDisconnected() => Write(nameof(CameraDisconnected));

        public static void AppUpdateDownloaded(TimeSpan duration, long bytes) =>
            Write(nameof(AppUpdateDownloaded), "durationSeconds", Math.Round(duration.TotalSeconds, 1), "bytes", bytes);

        public static void AppUpdated(string from, string to, string updateType) =>
            Write(nameof(AppUpdated), "from", from, "to", to, "updateType", updateType);

        public static void ImageAnalysisRequestSent(string marker, Size areaSize) =>
            Write(nameof(ImageAnalysisRequestSent), "marker", marker, "width", areaSize.Width, "height", areaSize.Height);

        /// <summary>
        /// Pairs are given as name, value, name, value...; values are written invariantly and
        /// quoted when they hold a space.
        /// </summary>
        private static void Write(string eventName, params object[] pairs)
        {
            // Integer division counts the pairs, so a trailing name with no value is dropped. For
            // example, five arguments give two fields.
            var fields = Enumerable.Range(0, pairs.Length / 2)
                .Select(i => pairs[2 * i] + "=" + Format(pairs[2 * i + 1]));
            // The event field always comes first. A call with no pairs writes only event=Name, and
            // FrameSaved(true) writes event=FrameSaved withMeasurements=True.
            _log.Info(string.Join(" ", new[] { "event=" + eventName }.Concat(fields)));
        }

        private static string Format(object value)
        {
            // A null value becomes an empty string, and the next line then writes it as two quote
            // marks.
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // Empty values and values holding a space are wrapped in double quotes, and inner
            // double quotes become single ones so the wrapping stays unambiguous. For example, Cam
            // "X" 1 is written as "Cam 'X' 1".
            return text.IndexOf(' ') >= 0 || text.Length == 0 ? "\"" + text.Replace("\"", "'") + "\"" : text;
        }
    }
}
