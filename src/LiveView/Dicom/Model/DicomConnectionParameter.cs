/*
 * Address of one DICOM peer: the calling (local) and called (remote) AE titles, host, port and
 * whether the connection runs over TLS.
 */
namespace LiveView.Dicom.Model
{
    public class DicomConnectionParameter
    {
        public string LocalAE { get; set; }
        public string RemoteAE { get; set; }
        public string RemoteHost { get; set; }
        public int RemotePort { get; set; }
        public bool UseTls { get; set; }

        /// <summary>
        /// True when both AE titles and the host are filled in and the port is positive.
        /// </summary>
        public bool HasAllRequiredData => !string.IsNullOrWhiteSpace(LocalAE) && !string.IsNullOrWhiteSpace(RemoteAE)
                                          && !string.IsNullOrWhiteSpace(RemoteHost) && RemotePort > 0;
    }
}
