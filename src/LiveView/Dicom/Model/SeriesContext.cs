/*
 * Series level data written into an exported image: creation date, UID, description and number.
 */
using System;

namespace LiveView.Dicom.Model
{
    public class SeriesContext
    {
        public DateTime SeriesCreationDate { get; set; }
        public string SeriesInstanceUID { get; set; }
        public string SeriesDescription { get; set; }
        public int SeriesNumber { get; set; }
    }
}
