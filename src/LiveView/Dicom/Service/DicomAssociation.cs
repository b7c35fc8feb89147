/*
 * The DICOM upper layer as a requester (SCU): opens a TCP or TLS connection, negotiates an
 * association (A-ASSOCIATE-RQ/AC/RJ), exchanges DIMSE messages in P-DATA PDUs fragmented to the
 * peer's maximum PDU length, and ends with A-RELEASE or A-ABORT. Connects and reads time out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using LiveView.Dicom.Model;

namespace LiveView.Dicom.Service
{
    internal sealed class DicomAssociation : IDisposable
    {
        public const string VerificationSopClass = "1.2.840.10008.1.1";
        /// <summary>
        /// Advertised to the peer as the largest PDU it may send to us, and also the cap on the
        /// PDUs we send.
        /// </summary>
        private const int MaxPdu = 65536;
        private const int ConnectTimeoutMs = 10000;
        /// <summary>
        /// Used as both the read timeout and the write timeout of the network stream.
        /// </summary>
        private const int ReadTimeoutMs = 30000;

        private readonly TcpClient _client;
        private readonly Stream _stream;
        /// <summary>
        /// One entry per proposed abstract syntax; TransferSyntax stays null unless the peer
        /// accepted that context.
        /// </summary>
        private readonly List<Context> _contexts = new List<Context>();
        /// <summary>
        /// Pre-incremented per request, so the first message ID is 1; as a ushort it wraps from
        /// 65535 to 0.
        /// </summary>
        private ushort _messageId;
        /// <summary>
        /// Set by Release and by Dispose, so Dispose sends no abort after a release.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Zero until the peer announces a limit; SendPData then falls back to MaxPdu.
        /// </summary>
        private int _peerMaxPdu;

        private sealed class Context
        {
            public byte Id;
            public string AbstractSyntax;
            public string TransferSyntax;
        }

        private DicomAssociation(DicomConnectionParameter parameter)
        {
            // Checked before any socket exists, so incomplete settings never open a connection.
            if (parameter == null || !parameter.HasAllRequiredData)
                throw new IOException("The connection settings are incomplete.");
            _client = new TcpClient();
            try
            {
                // Wait returns false on timeout; a failed connect makes Wait throw
                // AggregateException, which the catch unwraps.
                if (!_client.ConnectAsync(parameter.RemoteHost, parameter.RemotePort).Wait(ConnectTimeoutMs))
                    throw new TimeoutException($"no answer within {ConnectTimeoutMs / 1000} s");
                var network = _client.GetStream();
                // With these timeouts, a stalled read or write throws instead of blocking the
                // request forever.
                network.ReadTimeout = ReadTimeoutMs;
                network.WriteTimeout = ReadTimeoutMs;
                if (parameter.UseTls)
                {
                    // Passing false makes disposing the SslStream close the network stream too;
                    // AuthenticateAsClient checks the server certificate against RemoteHost.
                    var ssl = new SslStream(network, false);
                    ssl.AuthenticateAsClient(parameter.RemoteHost);
                    _stream = ssl;
                }
                else
                    _stream = network;
            }
            catch (Exception e)
            {
                // The client is disposed before the rethrow, because the object is never returned;
                // the message carries the endpoint, as in "Cannot connect to host:104: no answer
                // within 10 s".
                _client.Dispose();
                var inner = (e as AggregateException)?.InnerException ?? e;
                throw new IOException($"Cannot connect to {parameter.RemoteHost}:{parameter.RemotePort}: {inner.Message}", inner);
            }
        }

        /// <summary>
        /// Connects and negotiates one presentation context per abstract syntax, each proposing
        /// explicit and implicit VR little endian. Throws IOException on rejection or abort.
        /// </summary>
        public static DicomAssociation Open(DicomConnectionParameter parameter, params string[] abstractSyntaxes)
        {
            var association = new DicomAssociation(parameter);
            try
            {
                association.Negotiate(parameter, abstractSyntaxes);
                return association;
            }
            catch
            {
                // Dispose sends an abort over the open stream before closing, since _closed is
                // still false.
                association.Dispose();
                throw;
            }
        }

        private void Negotiate(DicomConnectionParameter parameter, string[] abstractSyntaxes)
        {
            var body = new MemoryStream();
            // Protocol version 1 followed by two reserved bytes.
            body.Write(new byte[] { 0, 1, 0, 0 }, 0, 4);
            // The called (remote) title comes before the calling (local) one, each padded to 16
            // bytes.
            body.Write(AeTitle(parameter.RemoteAE), 0, 16);
            body.Write(AeTitle(parameter.LocalAE), 0, 16);
            // The reserved block brings the fixed part to 4 + 16 + 16 + 32 = 68 bytes, the offset
            // at which the answer is parsed below.
            body.Write(new byte[32], 0, 32);
            WriteItem(body, 0x10, Encoding.ASCII.GetBytes("1.2.840.10008.3.1.1.1"));
            for (var i = 0; i < abstractSyntaxes.Length; i++)
            {
                // Context IDs are odd: 1, 3, 5 for the first three syntaxes.
                var context = new Context { Id = (byte)(2 * i + 1), AbstractSyntax = abstractSyntaxes[i] };
                _contexts.Add(context);
                var item = new MemoryStream();
                item.Write(new byte[] { context.Id, 0, 0, 0 }, 0, 4);
                WriteItem(item, 0x30, Encoding.ASCII.GetBytes(context.AbstractSyntax));
                // Both transfer syntaxes are offered, and the peer picks one; Request later
                // encodes the dataset in whichever one was accepted.
                WriteItem(item, 0x40, Encoding.ASCII.GetBytes(DicomFile.ExplicitLittleEndian));
                WriteItem(item, 0x40, Encoding.ASCII.GetBytes(DicomFile.ImplicitLittleEndian));
                WriteItem(body, 0x20, item.ToArray());
            }
            var userInfo = new MemoryStream();
            // 65536 is sent big-endian as 00 01 00 00.
            WriteItem(userInfo, 0x51, BigEndian(MaxPdu));
            WriteItem(userInfo, 0x52, Encoding.ASCII.GetBytes(DicomFile.ImplementationClassUid));
            WriteItem(userInfo, 0x55, Encoding.ASCII.GetBytes(DicomFile.ImplementationVersion));
            WriteItem(body, 0x50, userInfo.ToArray());
            WritePdu(0x01, body.ToArray());

            // ReadPdu returns the body without its 6-byte header, so the offsets below are
            // relative to the body.
            var pdu = ReadPdu(out var type);
            if (type == 0x03)
                throw new IOException($"The association was rejected (result {pdu[1]}, source {pdu[2]}, reason {pdu[3]}).");
            if (type != 0x02)
                throw new IOException($"Unexpected answer to the association request (PDU type {type}).");

            // Each item is a type byte, a reserved byte and a 16-bit big-endian length, so the
            // next item starts 4 + length bytes on; the loop ends when fewer than 4 bytes remain.
            for (var position = 68; position + 4 <= pdu.Length;)
            {
                var itemType = pdu[position];
                var length = pdu[position + 2] << 8 | pdu[position + 3];
                var start = position + 4;
                position = start + length;
                if (itemType == 0x21)
                {
                    var context = _contexts.FirstOrDefault(c => c.Id == pdu[start]);
                    // Byte 2 of the context item is the result, and 0 means accepted; the transfer
                    // syntax sub-item begins 4 bytes in, with its length at +6 and its text at +8.
                    // Rejected contexts keep a null TransferSyntax.
                    if (context != null && pdu[start + 2] == 0 && length > 8)
                        context.TransferSyntax = Encoding.ASCII.GetString(pdu, start + 8, pdu[start + 6] << 8 | pdu[start + 7]).TrimEnd('\0', ' ');
                }
                else if (itemType == 0x50)
                {
                    for (var sub = start; sub + 4 <= position;)
                    {
                        var subLength = pdu[sub + 2] << 8 | pdu[sub + 3];
                        // The maximum-length sub-item is 4 bytes, big-endian: 00 00 40 00 gives
                        // 16384.
                        if (pdu[sub] == 0x51 && subLength == 4)
                            _peerMaxPdu = pdu[sub + 4] << 24 | pdu[sub + 5] << 16 | pdu[sub + 6] << 8 | pdu[sub + 7];
                        sub += 4 + subLength;
                    }
                }
            }
        }

        public bool IsAccepted(string abstractSyntax) => _contexts.Any(c => c.AbstractSyntax == abstractSyntax && c.TransferSyntax != null);

        /// <summary>
        /// Sends one DIMSE request and returns the final response command. Pending responses
        /// (0xFF00/0xFF01) add their identifiers to pending. The dataset is asked for in the
        /// transfer syntax the peer accepted for the SOP class.
        /// </summary>
        public DicomDataset Request(string sopClass, ushort commandField, string sopInstance, Func<string, byte[]> dataset, List<DicomDataset> pending = null)
        {
            // Fails before anything is sent when the SOP class has no accepted context.
            var context = _contexts.FirstOrDefault(c => c.AbstractSyntax == sopClass && c.TransferSyntax != null)
                          ?? throw new IOException($"The peer does not accept the SOP class {sopClass}.");
            // The command is always encoded implicit VR with a group length; 0x0101 in 0x00000800
            // announces that no dataset follows, the same value ReceiveMessage checks.
            var command = new DicomDataset()
                .Add(0x00000002, "UI", sopClass)
                .Add(0x00000100, commandField)
                .Add(0x00000110, ++_messageId)
                .Add(0x00000800, (ushort)(dataset == null ? 0x0101 : 0x0000));
            if (commandField != 0x0030)
                command.Add(0x00000700, (ushort)0);
            if (sopInstance != null)
                command.Add(0x00001000, "UI", sopInstance);
            SendPData(context.Id, true, DicomFile.WithGroupLength(0x0000, command.ToBytes(false), false));
            // The callback receives the negotiated transfer syntax, so it can choose between
            // explicit and implicit encoding.
            if (dataset != null)
                SendPData(context.Id, false, dataset(context.TransferSyntax));

            // Each pending status adds its identifier to pending, or drops it when pending is
            // null; the first other status ends the loop, and any dataset of that final response
            // is ignored.
            while (true)
            {
                var response = ReceiveMessage(out var data);
                var status = response.GetUShort(0x00000900);
                if (status != 0xFF00 && status != 0xFF01)
                    return response;
                if (data != null)
                    pending?.Add(DicomDataset.Parse(data, context.TransferSyntax != DicomFile.ImplicitLittleEndian));
            }
        }

        /// <summary>
        /// Sends a message part as P-DATA-TF PDUs, each at most the peer's maximum PDU length.
        /// </summary>
        private void SendPData(byte contextId, bool isCommand, byte[] data)
        {
            // 6 bytes per PDU go to the PDV length, context ID and control byte; a peer limit of
            // 16384 gives 16378 data bytes, and no limit gives 65530.
            var chunk = (_peerMaxPdu > 0 ? Math.Min(_peerMaxPdu, MaxPdu) : MaxPdu) - 6;
            // The offset == 0 test sends one PDU even for empty data, so the last-fragment flag
            // always goes out.
            for (var offset = 0; offset < data.Length || offset == 0; offset += chunk)
            {
                var length = Math.Min(chunk, data.Length - offset);
                var last = offset + length >= data.Length;
                var pdu = new byte[6 + length];
                // The PDV length counts the context ID and control byte, hence 2 + length.
                Array.Copy(BigEndian(2 + length), pdu, 4);
                pdu[4] = contextId;
                // Bit 0 marks command data and bit 1 the last fragment: 3 is the last command
                // fragment, and 2 the last dataset fragment.
                pdu[5] = (byte)((isCommand ? 1 : 0) | (last ? 2 : 0));
                Buffer.BlockCopy(data, offset, pdu, 6, length);
                WritePdu(0x04, pdu);
                if (last)
                    break;
            }
        }

        /// <summary>
        /// Collects PDV fragments until a whole command, and its dataset when it announces one,
        /// has arrived.
        /// </summary>
        private DicomDataset ReceiveMessage(out byte[] data)
        {
            // Fragments collect across PDUs, because one message may span several PDUs and one PDU
            // may hold several PDVs.
            var commandBytes = new MemoryStream();
            var dataBytes = new MemoryStream();
            DicomDataset command = null;
            while (true)
            {
                var pdu = ReadPdu(out var type);
                if (type == 0x07)
                    throw new IOException("The peer aborted the association.");
                if (type != 0x04)
                    throw new IOException($"Unexpected PDU type {type} while waiting for a response.");
                for (var position = 0; position + 6 <= pdu.Length;)
                {
                    var length = pdu[position] << 24 | pdu[position + 1] << 16 | pdu[position + 2] << 8 | pdu[position + 3];
                    var control = pdu[position + 5];
                    ((control & 1) != 0 ? commandBytes : dataBytes).Write(pdu, position + 6, length - 2);
                    position += 4 + length;
                    if ((control & 3) == 3)
                    {
                        command = DicomDataset.Parse(commandBytes.ToArray(), false);
                        // A command announcing a dataset is kept, and reading continues until the
                        // last dataset fragment returns both.
                        if (command.GetUShort(0x00000800) == 0x0101)
                        {
                            data = null;
                            return command;
                        }
                    }
                    else if ((control & 3) == 2 && command != null)
                    {
                        data = dataBytes.ToArray();
                        return command;
                    }
                }
            }
        }

        public void Release()
        {
            // The release request has a 4-byte reserved body, and exactly one PDU is read as the
            // answer.
            WritePdu(0x05, new byte[4]);
            ReadPdu(out var type);
            // Set before the type check, so Dispose sends no abort even after an unexpected
            // answer.
            _closed = true;
            if (type != 0x06)
                throw new IOException($"Unexpected answer to the release request (PDU type {type}).");
        }

        public void Dispose()
        {
            try
            {
                // An abort goes out only when the association was not released, and any failure to
                // send it is swallowed.
                if (!_closed && _stream != null)
                    WritePdu(0x07, new byte[4]);
            }
            catch (Exception)
            {
                // The connection is going away anyway.
            }
            _closed = true;
            _stream?.Dispose();
            _client.Dispose();
        }

        private void WritePdu(byte type, byte[] body)
        {
            var header = new byte[6];
            header[0] = type;
            // The header is the type, a reserved byte, and the body length as 4 big-endian bytes.
            Array.Copy(BigEndian(body.Length), 0, header, 2, 4);
            _stream.Write(header, 0, 6);
            _stream.Write(body, 0, body.Length);
            // Flushes so that the PDU leaves now; otherwise the following read could wait on data
            // still buffered.
            _stream.Flush();
        }

        private byte[] ReadPdu(out byte type)
        {
            var header = ReadExactly(6);
            type = header[0];
            var length = header[2] << 24 | header[3] << 16 | header[4] << 8 | header[5];
            // A length with the top bit set reads as negative in int, and anything above 64 MiB is
            // refused before allocation.
            if (length < 0 || length > 64 * 1024 * 1024)
                throw new IOException("The peer sent an invalid PDU length.");
            return ReadExactly(length);
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                // Read may return fewer bytes than asked for, so the loop continues, and 0 means
                // the peer closed the stream.
                var n = _stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("The peer closed the connection.");
                read += n;
            }
            return buffer;
        }

        private static void WriteItem(Stream stream, byte type, byte[] value)
        {
            // Item lengths are 16-bit big-endian.
            stream.Write(new[] { type, (byte)0, (byte)(value.Length >> 8), (byte)value.Length }, 0, 4);
            stream.Write(value, 0, value.Length);
        }

        /// <summary>
        /// Trimmed, then padded or cut to 16 characters: "LIVEVIEW" gains 8 trailing spaces, and
        /// longer titles lose their tail.
        /// </summary>
        private static byte[] AeTitle(string title) => Encoding.ASCII.GetBytes(title.Trim().PadRight(16).Substring(0, 16));

        private static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
    }
}
