/*
 * A DICOM dataset: elements sorted by tag, each a VR with its raw little-endian value or, for
 * sequences, a list of item datasets. Reads and writes implicit and explicit VR little endian,
 * sequences with defined or undefined length included, and decodes text by Specific Character Set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LiveView.Dicom.Service
{
    public class DicomDataset
    {
        public const uint SpecificCharacterSet = 0x00080005;
        /// <summary>
        /// These are tags of the FFFE group as read by ReadTag, plus the 0xFFFFFFFF length that
        /// marks undefined length.
        /// </summary>
        private const uint Item = 0xFFFEE000, ItemDelimiter = 0xFFFEE00D, SequenceDelimiter = 0xFFFEE0DD, Undefined = 0xFFFFFFFF;
        /// <summary>
        /// In explicit VR these VRs are followed by two reserved bytes and a 32-bit length; all
        /// others have a 16-bit length.
        /// </summary>
        private static readonly string[] LongVrs = { "OB", "OW", "OF", "OD", "OL", "OV", "SQ", "UT", "UN", "UC", "UR" };
        /// <summary>
        /// In implicit VR an element with one of these tags is always read as a sequence, even with
        /// a defined length.
        /// </summary>
        private static readonly uint[] KnownSequences = { 0x00081032, 0x00081110, 0x00081120, 0x00321064, 0x00400008, 0x00400100, 0x00400275 };
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// The sorted dictionary makes ToBytes emit elements in ascending tag order; adding a tag
        /// again replaces the earlier element.
        /// </summary>
        private readonly SortedDictionary<uint, Element> _elements = new SortedDictionary<uint, Element>();

        /// <summary>
        /// An element holds either Value, for plain data, or Items, for sequences; ToBytes encodes
        /// Items when Value is null.
        /// </summary>
        private sealed class Element
        {
            public string Vr;
            public byte[] Value;
            public List<DicomDataset> Items;
        }

        /// <summary>
        /// Text encoding of the dataset; set from (0008,0005) when read, inherited by items.
        /// </summary>
        public Encoding Encoding { get; set; } = Latin1;

        public DicomDataset Add(uint tag, string vr, string value)
        {
            // Only the listed VRs are forced to ASCII; other text uses this dataset's Encoding, so
            // it must be set before adding. Null becomes an empty value.
            var bytes = (vr == "UI" || vr == "AE" || vr == "CS" || vr == "DA" || vr == "TM" || vr == "IS" ? Encoding.ASCII : Encoding).GetBytes(value ?? string.Empty);
            // Values must have even length: "1.2" (3 bytes) becomes "1.2" plus a NUL for UI, and
            // other VRs get a trailing space.
            if (bytes.Length % 2 == 1)
                bytes = bytes.Concat(new[] { vr == "UI" ? (byte)0 : (byte)' ' }).ToArray();
            return Add(tag, vr, bytes);
        }

        public DicomDataset Add(uint tag, ushort value) => Add(tag, "US", BitConverter.GetBytes(value));

        public DicomDataset Add(uint tag, string vr, byte[] value)
        {
            // Odd byte values get one zero byte appended.
            if (value.Length % 2 == 1)
                value = value.Concat(new byte[1]).ToArray();
            _elements[tag] = new Element { Vr = vr, Value = value };
            return this;
        }

        public DicomDataset Add(uint tag, params DicomDataset[] items)
        {
            // The items array is copied into a new list, and the element has no Value.
            _elements[tag] = new Element { Vr = "SQ", Items = items.ToList() };
            return this;
        }

        /// <summary>
        /// The value as text without padding, or null when the element is absent or a sequence.
        /// </summary>
        public string GetString(uint tag)
        {
            // This dataset's Encoding decodes the bytes, and trailing space and NUL padding is
            // removed; binary values are decoded as text too.
            return _elements.TryGetValue(tag, out var e) && e.Value != null ? Encoding.GetString(e.Value).TrimEnd(' ', '\0') : null;
        }

        public ushort GetUShort(uint tag)
        {
            // When the element is absent or shorter than two bytes, the result is 0.
            return _elements.TryGetValue(tag, out var e) && e.Value?.Length >= 2 ? BitConverter.ToUInt16(e.Value, 0) : (ushort)0;
        }

        public DicomDataset GetItem(uint tag)
        {
            // Only the first item of a sequence is returned; a non-sequence element gives null.
            return _elements.TryGetValue(tag, out var e) ? e.Items?.FirstOrDefault() : null;
        }

        public byte[] ToBytes(bool explicitVr)
        {
            using (var stream = new MemoryStream())
            {
                var writer = new BinaryWriter(stream);
                foreach (var pair in _elements)
                {
                    // Sequences are encoded on each call, with defined lengths, in the same VR
                    // mode as the enclosing dataset.
                    var value = pair.Value.Value ?? SequenceBytes(pair.Value.Items, explicitVr);
                    // The tag is written as group then element, each a 16-bit value, which ReadTag
                    // reverses.
                    writer.Write((ushort)(pair.Key >> 16));
                    writer.Write((ushort)pair.Key);
                    if (explicitVr)
                    {
                        var vr = pair.Value.Vr ?? "UN";
                        writer.Write(Encoding.ASCII.GetBytes(vr));
                        if (LongVrs.Contains(vr))
                        {
                            // The two reserved zero bytes come before the 32-bit length of long
                            // VRs.
                            writer.Write((ushort)0);
                            writer.Write(value.Length);
                        }
                        else
                            writer.Write((ushort)value.Length);
                    }
                    else
                        writer.Write(value.Length);
                    writer.Write(value);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Each item gets an (FFFE,E000) header with its byte length; no item or sequence
        /// delimiters are written.
        /// </summary>
        private static byte[] SequenceBytes(IEnumerable<DicomDataset> items, bool explicitVr)
        {
            using (var stream = new MemoryStream())
            {
                var writer = new BinaryWriter(stream);
                foreach (var item in items)
                {
                    var bytes = item.ToBytes(explicitVr);
                    writer.Write((ushort)0xFFFE);
                    writer.Write((ushort)0xE000);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
                return stream.ToArray();
            }
        }

        public static DicomDataset Parse(byte[] data, bool explicitVr)
        {
            var position = 0;
            // Top-level text is decoded as Latin-1 until a Specific Character Set element switches
            // the encoding.
            return Parse(data, ref position, data.Length, explicitVr, Latin1);
        }

        /// <summary>
        /// Reads elements up to end, or up to an item delimiter for items of undefined length.
        /// Implicit VR values are kept with VR "UN" unless they are recognised as sequences.
        /// </summary>
        private static DicomDataset Parse(byte[] data, ref int position, int end, bool explicitVr, Encoding encoding)
        {
            var dataset = new DicomDataset { Encoding = encoding };
            // A header needs 8 bytes, so a shorter tail before end is ignored; items of defined
            // length stop here at their end.
            while (position + 8 <= end)
            {
                var tag = ReadTag(data, ref position);
                string vr = null;
                uint length;
                // Item and delimiter tags (group FFFE) carry no VR even in explicit VR, so they
                // fall to the 32-bit length branch.
                if (explicitVr && tag >> 16 != 0xFFFE)
                {
                    vr = Encoding.ASCII.GetString(data, position, 2);
                    position += 2;
                    if (LongVrs.Contains(vr))
                    {
                        // The length sits after the two reserved bytes, so position advances by 2
                        // + 4.
                        length = BitConverter.ToUInt32(data, position + 2);
                        position += 6;
                    }
                    else
                    {
                        length = BitConverter.ToUInt16(data, position);
                        position += 2;
                    }
                }
                else
                {
                    length = BitConverter.ToUInt32(data, position);
                    position += 4;
                }

                // An item delimiter ends an item of undefined length; its header is already
                // consumed, so the caller resumes after it.
                if (tag == ItemDelimiter)
                    break;

                // In implicit VR, sequences are recognised by undefined length, by a known tag, or
                // by a value that begins with bytes FE FF 00 E0, which read as a uint32 give
                // 0xE000FFFE, the item tag as ReadTag would read it.
                var isSequence = vr == "SQ" || (!explicitVr && (length == Undefined || KnownSequences.Contains(tag)
                                 || (length >= 8 && BitConverter.ToUInt32(data, position) == 0xE000FFFE)));
                if (isSequence)
                {
                    // An undefined-length sequence may run to the enclosing end and stops at its
                    // delimiter. Items take the encoding set so far, so a character set read
                    // earlier in this dataset carries into them.
                    dataset._elements[tag] = new Element { Vr = "SQ", Items = ParseItems(data, ref position, length == Undefined ? end : position + (int)length, explicitVr, dataset.Encoding) };
                    continue;
                }

                // Non-sequence values need a defined length that fits before end; otherwise
                // parsing stops with an exception.
                if (length == Undefined || position + length > end)
                    throw new InvalidDataException($"Element ({tag >> 16:X4},{tag & 0xFFFF:X4}) has an invalid length.");
                var value = new byte[length];
                Buffer.BlockCopy(data, position, value, 0, (int)length);
                position += (int)length;
                dataset._elements[tag] = new Element { Vr = vr ?? "UN", Value = value };
                // (0008,0005) sorts before the text elements, so switching the encoding here
                // applies to the text read after it in this dataset.
                if (tag == SpecificCharacterSet)
                    dataset.Encoding = EncodingOf(dataset.GetString(tag));
            }
            return dataset;
        }

        private static List<DicomDataset> ParseItems(byte[] data, ref int position, int end, bool explicitVr, Encoding encoding)
        {
            var items = new List<DicomDataset>();
            while (position + 8 <= end)
            {
                var tag = ReadTag(data, ref position);
                // Item and delimiter headers always have a 32-bit length, in both VR modes.
                var length = BitConverter.ToUInt32(data, position);
                position += 4;
                // The sequence delimiter ends an undefined-length sequence, and position stays
                // just after it.
                if (tag == SequenceDelimiter)
                    break;
                if (tag != Item)
                    throw new InvalidDataException("A sequence holds something other than items.");
                // An item of undefined length is parsed up to the enclosing end and stops at its
                // item delimiter.
                items.Add(Parse(data, ref position, length == Undefined ? end : position + (int)length, explicitVr, encoding));
            }
            return items;
        }

        private static uint ReadTag(byte[] data, ref int position)
        {
            // Bytes 08 00 05 00 give group 0x0008 and element 0x0005, so the tag is 0x00080005.
            var tag = (uint)BitConverter.ToUInt16(data, position) << 16 | BitConverter.ToUInt16(data, position + 2);
            position += 4;
            return tag;
        }

        /// <summary>
        /// ISO_IR 192 is UTF-8; everything else is read as Latin-1, which covers the default
        /// repertoire and ISO_IR 100.
        /// </summary>
        private static Encoding EncodingOf(string specificCharacterSet)
        {
            // Contains also matches multi-valued settings such as "\ISO_IR 192".
            return specificCharacterSet != null && specificCharacterSet.Contains("ISO_IR 192") ? Encoding.UTF8 : Latin1;
        }
    }
}
