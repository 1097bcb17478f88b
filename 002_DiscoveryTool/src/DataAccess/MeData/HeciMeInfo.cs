using System;
using System.IO;
using System.Text;

namespace DiscoveryTool.DataAccess.MeData
{
    /// <summary>
    /// AMTHI client. A message is a 12-byte header (byte major 1, byte minor 1, ushort reserved,
    /// uint command, uint payload length) followed by the payload, whose first uint in a reply is
    /// the status.
    /// </summary>
    public class HeciMeInfo
    {
        /// <summary>
        /// Wire values 0 to 3; UNKNOWN stands for a failed or short reply.
        /// </summary>
        public enum ProvisioningMode
        {
            NONE = 0,
            ENTERPRISE = 1,
            SMALL_BUSINESS = 2,
            REMOTE_CONNECTIVITY = 3,
            UNKNOWN
        }

        private const uint GET_CODE_VERSIONS_REQUEST = 0x0400001A;
        private const uint GET_CODE_VERSIONS_RESPONSE = 0x0480001A;
        private const uint GET_PROVISIONING_MODE_REQUEST = 0x04000008;
        private const uint GET_PROVISIONING_MODE_RESPONSE = 0x04800008;
        private const int HEADER_LENGTH = 12;
        private const int BIOS_VERSION_LENGTH = 65;
        private const int VERSION_STRING_LENGTH = 20;

        public HeciWrapper Parent { get; private set; }

        public HeciMeInfo(HeciWrapper parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Payload: status, the BIOS version, a uint count, then count pairs of strings stored as
        /// {ushort length, 20 bytes}: the description, then the version. Null on a failed or short
        /// reply.
        /// </summary>
        public MeCoreVersions GetVersions()
        {
            var reply = ExecuteCommand(GET_CODE_VERSIONS_REQUEST, GET_CODE_VERSIONS_RESPONSE);
            var offset = HEADER_LENGTH + 4 + BIOS_VERSION_LENGTH;
            if (reply == null || reply.Length < offset + 4)
            {
                return null;
            }

            var count = BitConverter.ToUInt32(reply, offset);
            offset += 4;
            if (reply.Length < offset + count * 2 * (2 + VERSION_STRING_LENGTH))
            {
                return null;
            }

            var versions = new MeCoreVersions();
            for (var i = 0; i < count; i++)
            {
                var description = ReadString(reply, ref offset);
                versions.Versions[description] = ReadString(reply, ref offset);
            }
            return versions;
        }

        public ProvisioningMode GetProvisioningMode()
        {
            var reply = ExecuteCommand(GET_PROVISIONING_MODE_REQUEST, GET_PROVISIONING_MODE_RESPONSE);
            if (reply == null || reply.Length < HEADER_LENGTH + 8)
            {
                return ProvisioningMode.UNKNOWN;
            }

            var mode = BitConverter.ToUInt32(reply, HEADER_LENGTH + 4);
            return mode <= (uint) ProvisioningMode.REMOTE_CONNECTIVITY ? (ProvisioningMode) mode : ProvisioningMode.UNKNOWN;
        }

        private static string ReadString(byte[] data, ref int offset)
        {
            var length = Math.Min((int) BitConverter.ToUInt16(data, offset), VERSION_STRING_LENGTH);
            var text = Encoding.ASCII.GetString(data, offset + 2, length).TrimEnd('\0');
            offset += 2 + VERSION_STRING_LENGTH;
            return text;
        }

        /// <summary>
        /// Sends a request with no payload. Returns the reply only when it is complete, answers
        /// this command and reports status 0; otherwise null.
        /// </summary>
        private byte[] ExecuteCommand(uint command, uint response)
        {
            var stream = Utils.GetBinaryWriter();
            stream.Write((byte) 1);
            stream.Write((byte) 1);
            stream.Write((ushort) 0);
            stream.Write(command);
            stream.Write((uint) 0);

            var data = ((MemoryStream) stream.BaseStream).ToArray();
            Utils.RecycleBinaryWriter(stream);

            var reply = Parent.ExecuteCommand(data, 2000);
            if (reply == null || reply.Length < HEADER_LENGTH + 4
                || reply.Length < HeciWrapper.GetHeciResponseMessageLength(reply)
                || BitConverter.ToUInt32(reply, 4) != response
                || BitConverter.ToUInt32(reply, HEADER_LENGTH) != 0)
            {
                return null;
            }
            return reply;
        }
    }
}
