/*
 * Instance level data written into an exported image: comment, creation date, number, SOP
 * instance UID and the pixel spacing in millimetres (0 when unknown).
 */
using System;

namespace LiveView.Dicom.Model
{
    public class ImageContext
    {
        public string ImageComment { get; set; }
        public DateTime InstanceCreationDate { get; set; }
        public int InstanceNumber { get; set; }
        public string InstanceUID { get; set; }
        public double PixelSpacingMM { get; set; }
    }
}
