/*
 * Reads typed values from a scanner through the client library's transceive call, addressing each
 * value by a 16-bit index and a subindex. A public Read method picks a byte count, ReadBytes maps
 * it to the expected response status, builds a 4-byte request and sends it with timeout retries.
 * It then checks that the answer echoes the request address, is not an abort and carries a read
 * status, before copying the payload that follows the 4-byte header. BitConverter turns that
 * payload into the requested type, and ScannerCommunicationSettings supplies head, axis, timeout
 * and retry count for every call.
 */
using System;
using System.Linq;
using System.Windows;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3;
using OBNELIN.MsgPack.Rpc;
using System.Windows.Controls;

namespace ScannerConfig
{
    /// <summary>
    /// Register address on the scanner; only the low byte of SubIndex is sent on the wire.
    /// </summary>
    struct Address
    {
        public ushort Index;
        public ushort SubIndex;

        public Address(ushort index, ushort subIndex)
        {
            this.Index = index;
            this.SubIndex = subIndex;
        }
    }


    class ScannerCommunication
    {
        /// <summary>
        /// Retries only when the remote call fails with an inner TimeoutException; any other remote
        /// error is rethrown at once. With NumTries = 3, tries 0 and 1 may time out and loop on,
        /// while a timeout on try 2 makes 2 + 1 == 3 and is rethrown.
        /// </summary>
        static byte[] Transceive(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, byte[] payload)
        {
            for (int numberOfTries = 0; numberOfTries < settings.NumTries; numberOfTries++)
            {
                try
                {
                    return api.TransceiveObnelin(settings.Head, settings.Axis, payload, settings.TimeoutMilliseconds);
                }
                catch (RpcRemoteException ex)
                {
                    if (ex.InnerException.GetType() == typeof(TimeoutException))
                    {
                        if (numberOfTries + 1 == settings.NumTries) { throw ex; }
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }

            // Reached only when NumTries is zero or negative, because the loop body then never
            // runs.
            throw new ArgumentException("Number must not be zero!");
        }

        /// <summary>
        /// Request layout is status byte, index low byte, index high byte, subindex; for example
        /// Address(0x2204, 0x01) gives [status, 0x04, 0x22, 0x01].
        /// </summary>
        static byte[] BuildAbortHeader(Address info)
        {
            return new byte[] { (byte)ScannerCommunicationStatus.CCS_ABORT, (byte)((info.Index >> 0) & 0xFF), (byte)((info.Index >> 8) & 0xFF), (byte)((info.SubIndex >> 0) & 0xFF) };
        }

        /// <summary>
        /// Validates an answer against the request it answers: the answer must be at least as long
        /// as the request and echo its index and subindex bytes at positions 1 to 3. An abort
        /// status always throws, with the first 16 bytes in hex when the answer is 8 bytes or
        /// longer.
        /// </summary>
        static void CheckForError(byte[] answer, byte[] header)
        {
            if (answer.Length < header.Length) { throw new ScannerCommunicationException("Received message length is too short to contain a header"); }
            if (header[1] != answer[1] || header[2] != answer[2]) { throw new ScannerCommunicationException("Received message has unmatched RL index"); }
            if (header[3] != answer[3]) { throw new ScannerCommunicationException("Received message has unmatched RL subindex"); }
            if (answer[0] == (byte)ScannerCommunicationStatus.SCS_ABORT)
            {
                if (answer.Length < 8)
                {
                    throw new ScannerCommunicationException(String.Format("Received message contains an error header but message length ({0}) is too short to contain an error code", answer.Length));
                }
                throw new ScannerCommunicationException(String.Format("Unexpected answer from scanner: Length={0}, Answer (hex) = [ {1} ]", answer.Length, String.Join(", ", answer.Take(16).Select(n => n.ToString("X02")))));
            }
        }

        /// <summary>
        /// Accepts only the four read statuses in byte 0; CheckForError must run first because it
        /// ensures the answer is at least 4 bytes long.
        /// </summary>
        static void CheckForHeader(byte[] answer)
        {
            if (answer[0] != (byte)ScannerCommunicationStatus.SCS_EPX_READ_BYTE && answer[0] != (byte)ScannerCommunicationStatus.SCS_EPX_READ_WORD && answer[0] != (byte)ScannerCommunicationStatus.SCS_EPX_READ_DWORD && answer[0] != (byte)ScannerCommunicationStatus.SCS_EPX_READ_VARLEN)
            {
                throw new ScannerCommunicationException(String.Format("Received message does not contain read header: {0:x}", answer[0]));
            }
        }

        /// <summary>
        /// Reuses the abort header layout so the address bytes are built in one place; only byte 0
        /// differs.
        /// </summary>
        static byte[] ReadBytes(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            byte[] header = BuildAbortHeader(address);
            header[0] = (byte)ScannerCommunicationStatus.CCS_EPX_READ; // Override with read command
            var response = Transceive(api, settings, header);
            CheckForError(response, header);
            CheckForHeader(response);
            return response;
        }

        /// <summary>
        /// Example: a 4-byte read needs a response of at least 8 bytes, 4 of header plus 4 of
        /// payload.
        /// </summary>
        static void CheckReadDataLength(int length, int count)
        {
            if (length < count + 0x04) { throw new ScannerCommunicationException(String.Format("Received message length ({0} < {1}) is too short to contain payload of {2} and header of 4", length, count + 0x04, count)); }
        }

        static byte[] ReadBytes(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address, byte rxHeader, int count)
        {
            var response = ReadBytes(api, settings, address);
            // The generic check accepts any read status, so this one ties the status to the
            // requested width.
            if (response[0] != rxHeader) { throw new ScannerCommunicationException("Server responded with wrong length header"); }
            CheckReadDataLength(response.Length, count);
            var data = new byte[count];
            // Payload starts right after the 4-byte header; any bytes past count are ignored.
            Buffer.BlockCopy(response, 0x04, data, 0, count);
            return data;
        }

        // Read entered number of bytes from Scanner
        static byte[] ReadBytes(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address, int count)
        {
            // Only widths 1, 2, 4 and 8 map to a response status; any other count throws before
            // anything is sent.
            switch (count)
            {
                case 0x01:
                    return ReadBytes(api, settings, address, (byte)ScannerCommunicationStatus.SCS_EPX_READ_BYTE, 1);
                case 0x02:
                    return ReadBytes(api, settings, address, (byte)ScannerCommunicationStatus.SCS_EPX_READ_WORD, 2);
                case 0x04:
                    return ReadBytes(api, settings, address, (byte)ScannerCommunicationStatus.SCS_EPX_READ_DWORD, 4);
                case 0x08:
                    return ReadBytes(api, settings, address, (byte)ScannerCommunicationStatus.SCS_EPX_READ_VARLEN, 8);
                default:
                    throw new ScannerCommunicationException(String.Format("Invalid read payload length request {0} bytes, possible are 1, 2, 4 or 8 bytes", count));
            }
        }

        public static float ReadFloat(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            int count = 4;
            var bytes = ReadBytes(api, settings, address, count);
            // BitConverter interprets the bytes in the host's byte order.
            return BitConverter.ToSingle(bytes, 0);
        }

        public static UInt64 ReadUInt64(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            int count = 8;
            var bytes = ReadBytes(api, settings, address, count);
            return BitConverter.ToUInt64(bytes, 0);
        }

        public static UInt32 ReadUInt32(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            int count = 4;
            var bytes = ReadBytes(api, settings, address, count);
            return BitConverter.ToUInt32(bytes, 0);
        }

        public static Int32 ReadInt32(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            int count = 4;
            var bytes = ReadBytes(api, settings, address, count);
            return BitConverter.ToInt32(bytes, 0);
        }

        public static UInt16 ReadUInt16(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            int count = 2;
            var bytes = ReadBytes(api, settings, address, count);
            return BitConverter.ToUInt16(bytes, 0);
        }

        public static Int16 ReadInt16(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            int count = 2;
            var bytes = ReadBytes(api, settings, address, count);
            return BitConverter.ToInt16(bytes, 0);
        }
    }
    /// <summary>
    /// Per-call target and retry policy; the defaults give a single try with a one-second timeout.
    /// </summary>
    class ScannerCommunicationSettings
    {
        public int Head { get; set; }
        public Axis Axis { get; set; }
        public int TimeoutMilliseconds { get; set; } = 1000;
        public int NumTries { get; set; } = 1;
    }
}
