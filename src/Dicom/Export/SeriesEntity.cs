/*
 * Series entry that collects its images and lists itself by description and image count.
 */
using System.Collections.Generic;
using LiveView.Dicom.Model;


namespace LiveView.Logic.Dicom.Export
{
	public class SeriesEntity : SeriesContext
	{
		public IList<ImageEntity> IncludedImages { get; } = new List<ImageEntity>();

		public override string ToString()
		{
			return $"{SeriesDescription}, {IncludedImages.Count} images";
		}
	}
}
