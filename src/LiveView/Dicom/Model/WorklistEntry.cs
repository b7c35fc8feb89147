/*
 * Patient and order data of one modality worklist item or one study found by a query, as the
 * export writes it into the image.
 */
using System;
using System.Globalization;
using LiveView.Dicom.Service;

namespace LiveView.Dicom.Model
{
    public class WorklistEntry
    {
        public string PatientLastname { get; set; }
        public string PatientFirstname { get; set; }
        public DateTime? PatientsDateOfBirth { get; set; }
        public string PatientId { get; set; }
        public string PatientSex { get; set; }
        public string StudyInstanceUID { get; set; }
        public string StudyDescription { get; set; }
        public string AccessionNumber { get; set; }
        public string ReferringPhysicianName { get; set; }

        /// <summary>
        /// Scheduled start of the worklist item, or the date of the study a query found.
        /// </summary>
        public DateTime? ScheduledDateTime { get; set; }

        /// <summary>
        /// Turns the entry into the order of a new study of the same patient: a new study UID and
        /// the given description, without the accession number of the old study.
        /// </summary>
        public void SetNewStudyData(string studyDescription)
        {
            StudyDescription = studyDescription;
            StudyInstanceUID = DicomConverter.GenerateUID();
            AccessionNumber = null;
        }

        /// <summary>
        /// Maps a C-FIND answer: a worklist item (with its scheduled procedure step) or a study.
        /// </summary>
        internal static WorklistEntry FromDataset(DicomDataset dataset)
        {
            var name = (dataset.GetString(0x00100010) ?? string.Empty).Split('=')[0].Split('^');
            var step = dataset.GetItem(0x00400100);
            return new WorklistEntry
            {
                PatientLastname = name[0],
                PatientFirstname = name.Length > 1 ? name[1] : string.Empty,
                PatientsDateOfBirth = ParseDate(dataset.GetString(0x00100030), null),
                PatientId = dataset.GetString(0x00100020),
                PatientSex = dataset.GetString(0x00100040),
                StudyInstanceUID = dataset.GetString(0x0020000D),
                StudyDescription = dataset.GetString(0x00321060) ?? dataset.GetString(0x00081030),
                AccessionNumber = dataset.GetString(0x00080050),
                ReferringPhysicianName = dataset.GetString(0x00080090),
                ScheduledDateTime = step != null
                    ? ParseDate(step.GetString(0x00400002), step.GetString(0x00400003))
                    : ParseDate(dataset.GetString(0x00080020), dataset.GetString(0x00080030))
            };
        }

        private static DateTime? ParseDate(string date, string time)
        {
            if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
                return null;
            time = (time ?? string.Empty).Split('.')[0];
            return DateTime.TryParseExact(time.PadRight(6, '0').Substring(0, 6), "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var clock)
                ? value + clock.TimeOfDay
                : value;
        }
    }
}
