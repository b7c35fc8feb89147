/*
 * Makes DICOM UIDs and writes a captured frame as a Part-10 Secondary Capture file (RGB, 8 bits
 * per sample) carrying the patient and order data of the worklist entry and the study, series
 * and instance data of the export.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using LiveView.Dicom.Model;

namespace LiveView.Dicom.Service
{
    public class DicomConverter
    {
        public const string SecondaryCaptureImageStorage = "1.2.840.10008.5.1.4.1.1.7";

        /// <summary>
        /// A new UID of the form 2.25.&lt;random 128-bit integer&gt;, at most 44 characters.
        /// </summary>
        public static string GenerateUID()
        {
            return "2.25." + new BigInteger(Guid.NewGuid().ToByteArray().Concat(new byte[] { 0 }).ToArray());
        }

        /// <summary>
        /// Writes the frame to path (overwriting it) and returns true; bitmap and image data are
        /// required, the worklist and context values may be empty.
        /// </summary>
        public bool SaveImageAsDicomSecondaryCapture(Bitmap bitmap, WorklistEntry worklist, StudyContext study, SeriesContext series, ImageContext image, string path)
        {
            // Without a bitmap or a SOP Instance UID nothing is written and the caller gets false;
            // a missing worklist, study or series is accepted.
            if (bitmap == null || image?.InstanceUID == null)
                return false;
            worklist = worklist ?? new WorklistEntry();
            study = study ?? new StudyContext();
            series = series ?? new SeriesContext();

            // The dataset encoding and the ISO_IR 192 value must agree: Add encodes text of
            // non-ASCII VRs with this UTF-8 encoding, and a reader picks its decoder from
            // (0008,0005).
            var dataset = new DicomDataset { Encoding = Encoding.UTF8 }
                .Add(DicomDataset.SpecificCharacterSet, "CS", "ISO_IR 192")
                .Add(0x00080012, "DA", Date(image.InstanceCreationDate))
                .Add(0x00080013, "TM", Time(image.InstanceCreationDate))
                .Add(0x00080016, "UI", SecondaryCaptureImageStorage)
                .Add(0x00080018, "UI", image.InstanceUID)
                .Add(0x00080020, "DA", Date(study.StudyCreationDate))
                .Add(0x00080021, "DA", Date(series.SeriesCreationDate))
                .Add(0x00080023, "DA", Date(image.InstanceCreationDate))
                .Add(0x00080030, "TM", Time(study.StudyCreationDate))
                .Add(0x00080031, "TM", Time(series.SeriesCreationDate))
                .Add(0x00080033, "TM", Time(image.InstanceCreationDate))
                .Add(0x00080050, "SH", Limit(worklist.AccessionNumber, 16))
                .Add(0x00080060, "CS", "OT")
                .Add(0x00080064, "CS", "DV")
                .Add(0x00080080, "LO", Limit(study.InstitutionName, 64))
                .Add(0x00080090, "PN", worklist.ReferringPhysicianName)
                .Add(0x00081030, "LO", Limit(worklist.StudyDescription, 64))
                .Add(0x0008103E, "LO", Limit(series.SeriesDescription, 64))
                .Add(0x00100010, "PN", $"{worklist.PatientLastname}^{worklist.PatientFirstname}".TrimEnd('^'))
                .Add(0x00100020, "LO", worklist.PatientId)
                .Add(0x00100030, "DA", worklist.PatientsDateOfBirth.HasValue ? Date(worklist.PatientsDateOfBirth.Value) : null)
                .Add(0x00100040, "CS", worklist.PatientSex)
                .Add(0x0020000D, "UI", study.StudyInstanceUID ?? GenerateUID())
                .Add(0x0020000E, "UI", series.SeriesInstanceUID ?? GenerateUID())
                .Add(0x00200010, "SH", Limit(study.StudyId, 16))
                .Add(0x00200011, "IS", series.SeriesNumber.ToString(CultureInfo.InvariantCulture))
                .Add(0x00200013, "IS", image.InstanceNumber.ToString(CultureInfo.InvariantCulture))
                .Add(0x00200020, "CS", string.Empty)
                .Add(0x00204000, "LT", image.ImageComment)
                .Add(0x00280002, 3)
                .Add(0x00280004, "CS", "RGB")
                .Add(0x00280006, 0)
                .Add(0x00280010, (ushort)bitmap.Height)
                .Add(0x00280011, (ushort)bitmap.Width)
                .Add(0x00280100, 8)
                .Add(0x00280101, 8)
                .Add(0x00280102, 7)
                .Add(0x00280103, 0)
                .Add(0x7FE00010, "OB", RgbPixels(bitmap));
            // Spacing is written only when positive; 0.1234567 formats as "0.123457" and is stored
            // as "0.123457\0.123457", one value per direction.
            if (image.PixelSpacingMM > 0)
            {
                var spacing = image.PixelSpacingMM.ToString("0.######", CultureInfo.InvariantCulture);
                dataset.Add(0x00182010, "DS", $"{spacing}\\{spacing}");
            }

            // The meta group repeats the SOP class and instance UIDs used in the dataset, and the
            // file at path is created or overwritten.
            DicomFile.Write(path, SecondaryCaptureImageStorage, image.InstanceUID, dataset);
            return true;
        }

        /// <summary>
        /// Row after row of R, G, B bytes without stride padding.
        /// </summary>
        private static byte[] RgbPixels(Bitmap bitmap)
        {
            var width = bitmap.Width;
            var height = bitmap.Height;
            // Locking as Format24bppRgb makes GDI+ hand out 24-bit pixels in the order B, G, R
            // whatever the bitmap's own format.
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // Stride can exceed width × 3 because of row padding and can be negative for
                // bottom-up layouts, hence the absolute value. For example, width 5 gives 15 bytes
                // of pixels in a 16-byte stride.
                var row = new byte[Math.Abs(data.Stride)];
                var pixels = new byte[width * height * 3];
                for (var y = 0; y < height; y++)
                {
                    // Scan0 plus y × Stride finds row y for either sign of stride; the whole
                    // padded row is copied, and only the first width × 3 bytes are used.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (var x = 0; x < width; x++)
                    {
                        var target = (y * width + x) * 3;
                        // Blue and red swap places: memory bytes 10, 20, 30 (B, G, R) become
                        // output bytes 30, 20, 10.
                        pixels[target] = row[x * 3 + 2];
                        pixels[target + 1] = row[x * 3 + 1];
                        pixels[target + 2] = row[x * 3];
                    }
                }
                return pixels;
            }
            finally
            {
                // Unlocking in finally leaves the bitmap usable even when copying throws.
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// A default DateTime means "unknown" and yields an empty value instead of 00010101; Time
        /// does the same.
        /// </summary>
        private static string Date(DateTime value) => value == default(DateTime) ? string.Empty : value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        private static string Time(DateTime value) => value == default(DateTime) ? string.Empty : value.ToString("HHmmss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Null passes through, and Add later turns it into an empty value.
        /// </summary>
        private static string Limit(string value, int length) => value != null && value.Length > length ? value.Substring(0, length) : value;
    }
}
