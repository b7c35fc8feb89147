/*
 * Outcomes of an export dialog step: no choice, forward, back or cancel.
 */
namespace LiveView.Logic.Dicom.Export
{
    public enum ExportDialogResult
    {
        None,
        Next,
        Back,
        Cancel,
    }
}
