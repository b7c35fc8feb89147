/*
 * Holds licence details as a record fixed at construction, a feature set switched on by chained
 * calls, and a view model that shows the enabled features as a comma-separated list.
 */
using System;

namespace LiveView.License
{
	public class LicenseDataViewModel
	{
		public LicenseData Model { get; set; }

		/// <summary>
		/// Returns an empty string when no feature is enabled. Model and its Features must be
		/// non-null or reading throws.
		/// </summary>
		public string Features
		{
			get
			{
				var features = new System.Collections.Generic.List<string>();

				if (Model.Features.ImageAnalysisAvailable)
					features.Add("Image analysis");

				return string.Join(",", features);
			}
		}

		public LicenseDataViewModel(LicenseData model)
		{
			Model = model;
		}
	}

	public class LicenseFeatures
	{
		public bool ImageAnalysisAvailable { get; private set; }
		
		/// <summary>
		/// Instances come only from Empty. AddImageAnalysis changes and returns the same object, so
		/// every holder of that instance sees the change.
		/// </summary>
		private LicenseFeatures() {}

		public static LicenseFeatures Empty()
		{
			return new LicenseFeatures();
		}

		public LicenseFeatures AddImageAnalysis()
		{
			ImageAnalysisAvailable = true;
			return this;
		}
	}

	/// <summary>
	/// IsUsageExpired is passed in and is not derived from ExpirationDate.
	/// </summary>
	public class LicenseData
	{
		public Guid Id { get; }
		public string CustomerFullName { get; }
		public string Email { get; }
		public string CameraSerialNumber { get; }
		public LicenseFeatures Features { get; }
		public DateTime ExpirationDate { get; }
		public bool IsUsageExpired { get; }

		public LicenseData(Guid id, string customerFullName, string email, string cameraSerialNumber, LicenseFeatures features, DateTime expirationDate, bool isUsageExpired)
		{
			Id = id;
			CustomerFullName = customerFullName;
			Email = email;
			CameraSerialNumber = cameraSerialNumber;
			Features = features;
			ExpirationDate = expirationDate;
			IsUsageExpired = isUsageExpired;
		}
	}
}
