/*
 * Connection level DICOM operations on a configured peer: the verification (C-ECHO) behind
 * "Test connection" and the C-FIND behind the worklist and query tabs. Both run off the caller's
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using LiveView.Dicom.Logic.ConnectionConfiguration;
using LiveView.Dicom.Model;
using LiveView.Dicom.Service;

namespace LiveView.Dicom.Logic
{
    public static class DicomConnection
    {
        private static readonly ConditionalWeakTable<DicomConnectionParameter, string> Errors = new ConditionalWeakTable<DicomConnectionParameter, string>();

        /// <summary>
        /// Opens an association, sends C-ECHO and releases. Never faults: any failure gives Fail,
        /// and its reason is kept for GetErrorMessage.
        /// </summary>
        public static Task<VerificationStatus> VerifyConnectionAsync(DicomConnectionParameter parameter)
        {
            return Task.Run(() =>
            {
                string error = null;
                try
                {
                    using (var association = DicomAssociation.Open(parameter, DicomAssociation.VerificationSopClass))
                    {
                        var status = association.Request(DicomAssociation.VerificationSopClass, 0x0030, null, null).GetUShort(0x00000900);
                        association.Release();
                        if (status != 0)
                            error = $"The peer answered C-ECHO with status 0x{status:X4}.";
                    }
                }
                catch (Exception e)
                {
                    error = e.Message;
                }

                if (parameter != null)
                {
                    Errors.Remove(parameter);
                    if (error != null)
                        Errors.Add(parameter, error);
                }
                return error == null ? VerificationStatus.Ok : VerificationStatus.Fail;
            });
        }

        /// <summary>
        /// Why the last verification of this parameter failed, or null.
        /// </summary>
        internal static string GetErrorMessage(DicomConnectionParameter parameter)
        {
            return parameter != null && Errors.TryGetValue(parameter, out var error) ? error : null;
        }

        /// <summary>
        /// Runs a C-FIND and returns every matching identifier. Throws IOException with a readable
        /// message when the peer cannot be reached or answers with a failure.
        /// </summary>
        internal static Task<List<DicomDataset>> FindAsync(DicomConnectionParameter parameter, string sopClass, DicomDataset identifier)
        {
            return Task.Run(() =>
            {
                var matches = new List<DicomDataset>();
                using (var association = DicomAssociation.Open(parameter, sopClass))
                {
                    var response = association.Request(sopClass, 0x0020, null, syntax => identifier.ToBytes(syntax != DicomFile.ImplicitLittleEndian), matches);
                    var status = response.GetUShort(0x00000900);
                    association.Release();
                    if (status != 0)
                        throw new IOException($"The query failed: status 0x{status:X4} {response.GetString(0x00000902)}".TrimEnd());
                }
                return matches;
            });
        }
    }
}
