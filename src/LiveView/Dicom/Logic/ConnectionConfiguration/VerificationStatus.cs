/*
 * Result of a connection test: not tested, answered, or failed.
 */
namespace LiveView.Dicom.Logic.ConnectionConfiguration
{
    public enum VerificationStatus
    {
        None,
        Ok,
        Fail
    }
}
