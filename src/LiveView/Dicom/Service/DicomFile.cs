/*
 * Reads and writes DICOM Part-10 files: the 128-byte preamble, "DICM", the explicit VR file meta
 * group (0002) and the dataset bytes in the transfer syntax the meta group names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace LiveView.Dicom.Service
{
    internal static class DicomFile
    {
        public const string ImplicitLittleEndian = "1.2.840.10008.1.2";
        public const string ExplicitLittleEndian = "1.2.840.10008.1.2.1";
        public const string ImplementationClassUid = "2.25.302521764403931327335452309128874562375";
        public const string ImplementationVersion = "LIVEVIEW_1";

        public static void Write(string path, string sopClassUid, string sopInstanceUid, DicomDataset dataset)
        {
            var meta = new DicomDataset()
                .Add(0x00020001, "OB", new byte[] { 0, 1 })
                .Add(0x00020002, "UI", sopClassUid)
                .Add(0x00020003, "UI", sopInstanceUid)
                .Add(0x00020010, "UI", ExplicitLittleEndian)
                .Add(0x00020012, "UI", ImplementationClassUid)
                .Add(0x00020013, "SH", ImplementationVersion);
            using (var stream = File.Create(path))
            {
                stream.Write(new byte[128], 0, 128);
                stream.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
                var metaBytes = WithGroupLength(0x0002, meta.ToBytes(true), true);
                stream.Write(metaBytes, 0, metaBytes.Length);
                var body = dataset.ToBytes(true);
                stream.Write(body, 0, body.Length);
            }
        }

        /// <summary>
        /// Returns the file meta group and the raw dataset bytes that follow it.
        /// </summary>
        public static DicomDataset Read(string path, out byte[] datasetBytes)
        {
            var data = File.ReadAllBytes(path);
            if (data.Length < 144 || Encoding.ASCII.GetString(data, 128, 4) != "DICM")
                throw new InvalidDataException($"{Path.GetFileName(path)} is not a DICOM file.");
            var position = 132;
            while (position + 8 <= data.Length && BitConverter.ToUInt16(data, position) == 0x0002)
            {
                var vr = Encoding.ASCII.GetString(data, position + 4, 2);
                position += vr == "OB" || vr == "UN" ? 12 + (int)BitConverter.ToUInt32(data, position + 8) : 8 + BitConverter.ToUInt16(data, position + 6);
            }
            var meta = DicomDataset.Parse(data.Skip(132).Take(position - 132).ToArray(), true);
            datasetBytes = data.Skip(position).ToArray();
            return meta;
        }

        /// <summary>
        /// Puts the group length element (gggg,0000) in front of the encoded elements of one group.
        /// </summary>
        public static byte[] WithGroupLength(ushort group, byte[] body, bool explicitVr)
        {
            var header = new DicomDataset().Add((uint)group << 16, "UL", BitConverter.GetBytes(body.Length)).ToBytes(explicitVr);
            return header.Concat(body).ToArray();
        }
    }
}
