/*
 * Defines objective presets and stores them as a JSON array in application settings. The store
 * loads at most seven presets, writes the loaded list back at once, and publishes every
 * replacement on the event bus.
 */
using System;
using System.ComponentModel;
using System.Linq;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Settings.Calibration.Objectives;
using Newtonsoft.Json;

namespace LiveView.Logic.Settings
{
	public class Preset
	{
		public Guid Id { get; set; }
		public string Title { get; set; }

		private const double PixelsizeRatioDefaultValue = 1;
		private double _pixelSizeRatio;

		/// <summary>
		/// When the JSON omits the ratio, Json.NET fills in 1. The setter also replaces zero,
		/// negative or NaN values with 1; for example, -0.5 becomes 1.
		/// </summary>
		[DefaultValue(PixelsizeRatioDefaultValue), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
		public double PixelSizeRatio
		{
			get { return _pixelSizeRatio; }
			set
			{
				_pixelSizeRatio = value > 0 ? value : PixelsizeRatioDefaultValue;
			}
		}

		public Preset(Guid id, string title, double pixelSizeRatio)
		{
			Id = id;
			Title = title;
			PixelSizeRatio = pixelSizeRatio;
		}
	}

	public class PresetsStore
	{
		public Preset[] Presets { get; private set; }

		public PresetsStore()
		{
			var json = AppSettings.Get(instance => instance.PresetsJson);
			if (string.IsNullOrEmpty(json))
			{
				Presets = new Preset[0];
				UpdateInternal(Presets);
			}
			else
			{
				var list = JsonConvert.DeserializeObject<Preset[]>(json).ToList();
				// Keeps only the first seven entries. With ten stored, n is 3 and index 7 is
				// removed three times; with seven or fewer, n is not positive and nothing is
				// removed.
				var n = list.Count - PresetListWindowViewModel.MaxObjectivesCount;
				for (var i = 0; i < n; i++)
				{
					list.RemoveAt(PresetListWindowViewModel.MaxObjectivesCount);
				}

				Presets = list.ToArray();
				UpdateInternal(Presets);
			}
		}

		public void Update(Preset[] newValue)
		{
			// Settings are written before the in-memory array changes and before subscribers are
			// notified.
			UpdateInternal(newValue);
			Presets = newValue;
			EventBus.Instance.PresetsUpdated.OnNext(Presets);
		}

		private static void UpdateInternal(Preset[] newValue)
		{
			var presetsJson = JsonConvert.SerializeObject(newValue);
			AppSettings.Set(instance => instance.PresetsJson = presetsJson);
		}
	}
}
