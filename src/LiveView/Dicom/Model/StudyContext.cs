/*
 * Study level data written into an exported image: institution, creation date, study ID and UID.
 */
using System;

namespace LiveView.Dicom.Model
{
    public class StudyContext
    {
        public string InstitutionName { get; set; }
        public DateTime StudyCreationDate { get; set; }
        public string StudyId { get; set; }
        public string StudyInstanceUID { get; set; }
    }
}
