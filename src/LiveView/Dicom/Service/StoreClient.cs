/*
 * Sends Part-10 files to a storage peer with C-STORE over one association. A file is deleted
 * after a success or warning status when asked to; on any failure it stays in place and
 * LastErrorMessage tells why. StoreFiles does not throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LiveView.Dicom.Model;

namespace LiveView.Dicom.Service
{
    public class StoreClient : IDisposable
    {
        private readonly DicomConnectionParameter _connection;
        /// <summary>
        /// The open association is kept in a field so that Dispose can close it, and is set back to
        /// null afterwards.
        /// </summary>
        private DicomAssociation _association;

        public StoreClient(DicomConnectionParameter connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// The last failure text, or null when every file was stored.
        /// </summary>
        public string LastErrorMessage { get; private set; }

        public Task StoreFiles(IEnumerable<string> files, bool deleteOnSuccess)
        {
            return Task.Run(() =>
            {
                // The message is reset at the start of each run.
                LastErrorMessage = null;
                try
                {
                    // All files are read before connecting, so one unreadable or non-DICOM file
                    // ends the whole call in the catch and nothing is sent.
                    var parts = files.Select(path => new { Path = path, Meta = DicomFile.Read(path, out var bytes), Bytes = bytes }).ToList();
                    // One presentation context is proposed for each distinct SOP class taken from
                    // (0002,0002) of the files.
                    _association = DicomAssociation.Open(_connection, parts.Select(p => p.Meta.GetString(0x00020002)).Distinct().ToArray());
                    foreach (var part in parts)
                    {
                        var sopClass = part.Meta.GetString(0x00020002);
                        // A file whose SOP class was not accepted is skipped while the others are
                        // still sent, and the message is kept.
                        if (!_association.IsAccepted(sopClass))
                        {
                            LastErrorMessage = $"The PACS does not accept {Path.GetFileName(part.Path)} (SOP class {sopClass}).";
                            continue;
                        }
                        var fileSyntax = part.Meta.GetString(0x00020010);
                        // 0x0001 is the C-STORE request command, and the affected instance UID
                        // comes from the file meta group.
                        var response = _association.Request(sopClass, 0x0001, part.Meta.GetString(0x00020003),
                            syntax => syntax == fileSyntax ? part.Bytes : Reencode(part.Bytes, fileSyntax, syntax));
                        var status = response.GetUShort(0x00000900);
                        // Status 0x0000, 0x0001 or any 0xBxxx counts as stored; a missing status
                        // reads as 0 through GetUShort.
                        if (status == 0x0000 || status == 0x0001 || (status & 0xF000) == 0xB000)
                        {
                            if (deleteOnSuccess)
                                File.Delete(part.Path);
                        }
                        else
                            LastErrorMessage = $"The PACS refused {Path.GetFileName(part.Path)}: status 0x{status:X4} {response.GetString(0x00000902)}".TrimEnd();
                    }
                    // Release is reached only when no exception occurred.
                    _association.Release();
                }
                catch (Exception e)
                {
                    // A message already set for a file is kept in place of the exception text.
                    LastErrorMessage = LastErrorMessage ?? $"Sending failed: {e.Message}";
                }
                finally
                {
                    // The association is disposed after every call, so the next call opens a new
                    // one.
                    Dispose();
                }
            });
        }

        private static byte[] Reencode(byte[] dataset, string from, string to)
        {
            // Only the two little-endian syntaxes can be parsed, and any other one ends the whole
            // call.
            if (from != DicomFile.ExplicitLittleEndian && from != DicomFile.ImplicitLittleEndian)
                throw new InvalidDataException($"The transfer syntax {from} cannot be converted.");
            // The bytes are parsed in the file's VR mode and written back in the target mode.
            return DicomDataset.Parse(dataset, from == DicomFile.ExplicitLittleEndian).ToBytes(to == DicomFile.ExplicitLittleEndian);
        }

        public void Dispose()
        {
            // Calling it more than once is harmless, because the field is null after the first
            // call.
            _association?.Dispose();
            _association = null;
        }
    }
}
