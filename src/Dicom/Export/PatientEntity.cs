/*
 * Patient entry built on a study context, holding its worklist data and its series. PatientHistory
 * is a single static list shared across the process. ToString and NameBornString both read
 * Worklist, so Worklist must be set first.
 */
using System.Collections.Generic;
using LiveView.Dicom.Model;


namespace LiveView.Logic.Dicom.Export
{
	public class PatientEntity : StudyContext
	{
		public static List<PatientEntity> PatientHistory { get; } = new List<PatientEntity>();


		public WorklistEntry Worklist { get; set; }

		public IList<SeriesEntity> IncludedSeries { get; } = new List<SeriesEntity>();

		public override string ToString()
		{
			return $"{Worklist.PatientLastname} {Worklist.PatientFirstname}, born {Worklist.PatientsDateOfBirth:dd MMM yyyy}, {IncludedSeries.Count} series";
		}

		public string NameBornString => $"{Worklist.PatientLastname} {Worklist.PatientFirstname}, {Worklist.PatientsDateOfBirth:dd MMM yyyy}";
	}
}
