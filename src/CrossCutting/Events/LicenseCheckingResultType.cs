/*
 * Kinds of license check outcome: the system time was judged invalid, or the license was checked.
 */
namespace LiveView.Logic.CrossCutting.Events
{
    public enum LicenseCheckingResultType
    {
        InvalidSystemTime,
        LicenseChecked,
    }
}
