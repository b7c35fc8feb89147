/*
 * Image entry that lists itself by its comment and instance number.
 */
using LiveView.Dicom.Model;
using MiscUtil;


namespace LiveView.Logic.Dicom.Export
{
	public class ImageEntity : ImageContext
	{
		public override string ToString()
		{
			return $"{ImageComment}, # {InstanceNumber}";
		}
	}
}
