/*
 * Builds and parses MPEG transport stream packets: 188 bytes with a 4-byte header starting with
 * sync byte 0x47, or 192 bytes in the M2TS form with a 4-byte prefix. A packet is held as three
 * arrays (prefix, header and payload), which the constructors fill from zeros, a byte array or a
 * stream. buffer joins them into one new array for writing. Header fields are read and written in
 * place through bit-mask properties.
 */
using System;
using System.IO;

namespace Meltalor.Core {
    public class TsPacketSyncLossException : Exception {
        public TsPacketSyncLossException() : base() {
        }
    }
    public class TsPacket {
        public const int packetLength = 188;
        public const int packetLengthEx = 192;
        public const int headerLength = 4;
        public const int payloadLength = packetLength - headerLength;
        public const byte syncValue = 0x47;
        byte[] _preHeader;
        byte[] _header;
        byte[] _payload;

        public TsPacket(bool isM2TS = false) {
            // A new packet has a zeroed header except for the sync byte, and a zeroed 184-byte
            // payload.
            _preHeader = new byte[isM2TS ? packetLengthEx - packetLength : 0];
            _header = new byte[headerLength];
            _payload = new byte[payloadLength];
            sync_byte = syncValue;
        }

        public TsPacket(byte[] buf) {
            // Only a 192-byte buffer is read as M2TS, and 188 bytes is read as plain; any other
            // length throws ArgumentException. The sync byte is checked after copying.
            int preHeaderLength = buf.Length == packetLengthEx ? packetLengthEx - packetLength : 0;
            if (buf.Length - preHeaderLength != packetLength) {
                throw new ArgumentException("Invalid buffer size for TsPacket");
            }
            _preHeader = new byte[preHeaderLength];
            Array.Copy(buf, 0, _preHeader, 0, _preHeader.Length);
            _header = new byte[headerLength];
            Array.Copy(buf, _preHeader.Length, _header, 0, _header.Length);
            _payload = new byte[payloadLength];
            Array.Copy(buf, _preHeader.Length + _header.Length, _payload, 0, _payload.Length);
            if (_header[0] != syncValue) {
                throw new TsPacketSyncLossException();
            }
        }

        public TsPacket(Stream stream, bool isM2TS = false) {
            int preHeaderLength = isM2TS ? packetLengthEx - packetLength : 0;
            //read preHeader
            _preHeader = new byte[preHeaderLength];
            stream.ReadExactly(_preHeader, 0, _preHeader.Length);
            //read header
            _header = new byte[headerLength];
            // The sync byte is read alone and checked before the rest, so a misaligned stream
            // throws TsPacketSyncLossException after consuming one byte past the prefix. Getting
            // no byte at all means end of stream.
            if (stream.Read(_header, 0, 1) != 1) {
                throw new EndOfStreamException();
            }
            if (_header[0] != syncValue) {
                throw new TsPacketSyncLossException();
            }
            stream.ReadExactly(_header, 1, _header.Length - 1);
            //read payload
            _payload = new byte[payloadLength];
            // A single Read may return fewer bytes on some streams, so it reads until the payload is
            // full; only the stream's end throws EndOfStreamException.
            stream.ReadExactly(_payload, 0, _payload.Length);
        }

        public byte[] buffer {
            get {
                // Returns a new array on every call; changing it does not change the packet.
                byte[] buf = new byte[preHeader.Length + header.Length + payload.Length];
                Array.Copy(preHeader, 0, buf, 0, preHeader.Length);
                Array.Copy(header, 0, buf, preHeader.Length, header.Length);
                Array.Copy(payload, 0, buf, preHeader.Length + header.Length, payload.Length);
                return buf;
            }
        }

        /// <summary>
        /// True only for the 4-byte prefix of the 192-byte form.
        /// </summary>
        public bool isM2TS { get { return _preHeader != null && _preHeader.Length == 4; } }
        public byte sync_byte { get { return header[0]; } set { header[0] = value; } }
        /// <summary>
        /// Each flag setter forces the bit on, then toggles it off when value is false, leaving the
        /// other bits of the byte untouched.
        /// </summary>
        public bool TEI { get { return (header[1] & 0x80) != 0; } set { header[1] |= 0x80; if (!value) header[1] ^= 0x80; } }
        public bool payload_unit_start_indicator { get { return (header[1] & 0x40) != 0; } set { header[1] |= 0x40; if (!value) header[1] ^= 0x40; } }
        public bool transport_priority { get { return (header[1] & 0x20) != 0; } set { header[1] |= 0x20; if (!value) header[1] ^= 0x20; } }
        /// <summary>
        /// PID is 13 bits: the low 5 bits of header[1] and all of header[2], so 256 sets the low
        /// bits of header[1] to 1 and header[2] to 0. Callers must keep value within 0 to 8191,
        /// since higher bits of value &gt;&gt; 8 are ORed into the flag bits.
        /// </summary>
        public int PID { get { return (header[2] | ((header[1] & 31) << 8)); } set { header[1] &= 0xE0; header[1] |= (byte)(value >> 8); header[2] = (byte)(value & 0xFF); } }
        /// <summary>
        /// Two bits at the top of header[3]; value is expected to be 0 to 3.
        /// </summary>
        public int scrambling_control { get { return (header[3] & 0xC0) >> 6; } set { header[3] &= 0x3F; header[3] |= (byte)(value << 6); } }
        public bool adaptation_field_exist { get { return (header[3] & 0x20) != 0; } set { header[3] |= 0x20; if (!value) header[3] ^= 0x20; } }
        public bool contains_payload { get { return (header[3] & 0x10) != 0; } set { header[3] |= 0x10; if (!value) header[3] ^= 0x10; } }
        /// <summary>
        /// Keeps only the low 4 bits, so 18 is stored as 2; LiPacketWriter stores the higher bits
        /// of its counter in the packet instead.
        /// </summary>
        public int continuity_counter { get { return (header[3] & 0xF); } set { header[3] &= 0xF0; header[3] |= (byte)(value & 0xF); } }
        /// <summary>
        /// These setters check the length and then keep the given array itself, not a copy. The
        /// getters return the live arrays, so edits through them change the packet.
        /// </summary>
        public byte[] preHeader { get { return _preHeader; } set { if (value.Length != _preHeader.Length) throw new ArgumentException("Invalid preheader size!"); _preHeader = value; } }
        public byte[] header { get { return _header; } set { if (value.Length != _header.Length) throw new ArgumentException("Invalid header size!"); _header = value; } }
        public byte[] payload { get { return _payload; } set { if (value.Length != _payload.Length) throw new ArgumentException("Invalid body size!"); _payload = value; } }
    }
}
