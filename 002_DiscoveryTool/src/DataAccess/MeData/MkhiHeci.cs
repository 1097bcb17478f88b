/*
 * Sends the MKHI get-firmware-version request through the HeciWrapper and maps the reply onto
 * packed, marshalled structs. GetBytes and SetBytes convert between a struct and a byte array by
 * copying through unmanaged memory, and each message struct wraps them in ToBytes and SetBytes.
 * MKHI_GetVersion chooses the SPS layout or the standard reply layout from the reply length and
 * fills a Versions object. Requests are serialized on Parent.MasterLock and sent as given, with no
 * command word added in front.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DiscoveryTool.Properties;

namespace DiscoveryTool.DataAccess.MeData
{
    public class MkhiHeci
    {
        /// <summary>
        /// Supplies the lock and the transport for every request sent here.
        /// </summary>
        public HeciWrapper Parent { get; private set; }

        /// <summary>
        /// This method takes a structure and converts it to a byte[]
        /// </summary>
        public static byte[] GetBytes<T>(T msg)
        {
            // Marshal.SizeOf returns the unmanaged size that StructLayout dictates, not the
            // managed size. For GEN_GET_FW_VERSION, the result is the 4-byte header.
            var size = Marshal.SizeOf<T>(msg);
            var buffer = new byte[size];
            var pBuffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(msg, pBuffer, true);
            Marshal.Copy(pBuffer, buffer, 0, size);
            Marshal.FreeHGlobal(pBuffer);
            return buffer;
        }

        /// <summary>
        /// This method takes a byte[] and converts it to a structure
        /// </summary>
        public static void SetBytes<T>(byte[] data, ref T obj)
        {
            // A struct argument is boxed and is never null here, so this guard can only trip for
            // reference types.
            if (null == obj)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            // The data array must hold at least the marshalled size of T, or Marshal.Copy throws.
            // GEN_GET_FW_VERSION_ACK needs 4 + 3 × 8 = 28 bytes, and the SPS ack needs 4 + 2 × 8 =
            // 20.
            var size = Marshal.SizeOf<T>(obj);
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, 0, buffer, size);
                // PtrToStructure builds a new object, and assigning it through ref replaces the
                // caller's variable. In the struct wrappers, that variable is the struct itself.
                obj = (T) Marshal.PtrToStructure(buffer, obj.GetType());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public MkhiHeci(HeciWrapper parent)
        {
            Parent = parent;
        }

        /*Execute MKHI Get FW version*/
        public Versions MKHI_GetVersion()
        {
            var GetVersion = new GEN_GET_FW_VERSION();
            var GetVersionAck = new GEN_GET_FW_VERSION_ACK();
            var GetVersionAckSps = new GEN_GET_FW_VERSION_ACK_SPS();
            // Read through the header's accessors, 0x2FF sets the group field to 0xFF and the
            // command field to 2, with the response flag and the result both 0.
            GetVersion.header.data = 0x2FF;
            // ToBytes turns the header into 4 bytes, and ExecuteCommand returns the raw reply or
            // null.
            var responseData = ExecuteCommand(GetVersion.ToBytes());
            if (null == responseData)
            {
                Messages.WriteDebugLine("MKHI_GetVersion ExecuteCommand null");
                return null;
            }

            var version = new Versions();
            // Exactly 20 bytes is the header plus two 8-byte blocks, which is the SPS layout. Any
            // other length goes through the 28-byte layout check below.
            if (responseData.Length == 20) {
                GetVersionAckSps.SetBytes(responseData);

                version.SetOperational(GetVersionAckSps.version.Code);
                // The recovery block is recorded only when Versions reports SPS after the
                // operational block has been set.
                if (version.IsSps) {
                    version.SetRecovery(GetVersionAckSps.version.NFTP);
                }
            }
            else {
                // A shorter reply, such as a bare error header, carries no version.
                if (responseData.Length < 28) {
                    return null;
                }
                // A reply longer than 28 bytes is accepted, and SetBytes reads only its first 28
                // bytes.
                GetVersionAck.SetBytes(responseData);

                version.SetOperational(GetVersionAck.version.Code);
                if (version.IsSps) {
                    version.SetRecovery(GetVersionAck.version.NFTP);
                }
            }
            return version;
        }

        /// <summary>
        /// Holds the parent's lock for the whole exchange. A null reply and a real reply both pass
        /// through unchanged.
        /// </summary>
        private byte[] ExecuteCommand(byte[] data)
        {
            lock (Parent.MasterLock)
            {
                var result = SendHeciRequest(data);
                if (null == result)
                {
                    return null;
                }

                return result;
            }
        }

        /// <summary>
        /// Sends the request to the HECI driver.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private byte[] SendHeciRequest(byte[] data)
        {
            // The payload goes through the writer unchanged, so the bytes sent are the input
            // bytes, or an empty array when the input is null.
            if (data == null)
            {
                data = new byte[0];
            }

            var stream = Utils.GetBinaryWriter();
            stream.Write(data);

            data = ((MemoryStream) stream.BaseStream).ToArray();
            Utils.RecycleBinaryWriter(stream);

            data = Parent.ExecuteCommand(data, 2000);
            return data;
        }

        /*MKHI Header*/
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct MKHI_MSG_HEADER
        {
            /// <summary>
            /// Packed header word: group in bits 0 to 7, command in bits 8 to 14, response flag at
            /// bit 15, result from bit 17.
            /// </summary>
            public uint data;
            /// <summary>
            /// Constants occupy no space in the struct, so the marshalled header stays 4 bytes.
            /// </summary>
            public const uint MKHI_GROUP_ID_SECBOOT = 0xC;
            public const uint SB_GET_ARB_STATUS = 2;

            private const uint GROUP_ID_MASK = 0xFF;
            private const int GROUP_ID_LOCATION = 0;
            /// <summary>
            /// Shifts first, then masks. For data 0x2FF, loc 8 and mask 0x7F, the result is 0x2.
            /// </summary>
            private uint GetDataField(uint value, int loc, uint mask)
            {
                return ((value >> loc) & mask);
            }

            /// <summary>
            /// Clears the field's bits, then ORs in the masked value, so bits outside the field are
            /// dropped. For example, setting Command to 0x80 writes 0.
            /// </summary>
            private void setDataField(ref uint data, uint value, int loc, uint mask)
            {
                data = (data & ~(mask << loc)) | ((value & mask) << loc);
            }

            /// <summary>
            /// These setters change the struct's own data field, so setting them on a copy does not
            /// affect the original.
            /// </summary>
            public uint GroupId
            {
                get => GetDataField(data, GROUP_ID_LOCATION, GROUP_ID_MASK);

                set => setDataField(ref data, value, GROUP_ID_LOCATION, GROUP_ID_MASK);
            }

            private const uint COMMAND_MASK = 0x7F;
            private const int COMMAND_LOCATION = 8;

            public uint Command
            {
                get => GetDataField(data, COMMAND_LOCATION, COMMAND_MASK);

                set => setDataField(ref data, value, COMMAND_LOCATION, COMMAND_MASK);
            }

            private const uint IS_RESPONSE_MASK = 0x1;
            private const int IS_RESPONSE_LOCATION = 15;

            public bool IsResponse
            {
                get
                {
                    // The double negation is equivalent to testing that the bit equals 1.
                    return !(GetDataField(data, IS_RESPONSE_LOCATION, IS_RESPONSE_MASK) != 1);
                }

                set => setDataField(ref data, (uint) (value ? 1 : 0), IS_RESPONSE_LOCATION, IS_RESPONSE_MASK);
            }


            private const uint RESULT_MASK = 0xFF;
            /// <summary>
            /// The result field spans bits 17 to 24, and bit 16 is exposed by none of the
            /// accessors.
            /// </summary>
            private const int RESULT_LOCATION = 17;

            public uint Result
            {
                get => GetDataField(data, RESULT_LOCATION, RESULT_MASK);

                set => setDataField(ref data, value, RESULT_LOCATION, RESULT_MASK);
            }
        }

        /*MKHI Get FW version MSG struct*/
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct GEN_GET_FW_VERSION
        {
            /// <summary>
            /// Marshals to 4 bytes, which is the whole request.
            /// </summary>
            public MKHI_MSG_HEADER header;

            public byte[] ToBytes()
            {
                return MkhiHeci.GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                MkhiHeci.SetBytes(data, ref this);
            }
        }

        /*MKHI Get FW version ACK struct*/
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct GEN_GET_FW_VERSION_ACK
        {
            /// <summary>
            /// Marshals to 28 bytes: the header plus three version blocks.
            /// </summary>
            public MKHI_MSG_HEADER header;
            public FW_VERSION version;

            public byte[] ToBytes()
            {
                return MkhiHeci.GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                MkhiHeci.SetBytes(data, ref this);
            }
        }

        /* MKHI Get FW version ACK struct for SPS */
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct GEN_GET_FW_VERSION_ACK_SPS
        {
            /// <summary>
            /// Marshals to 20 bytes: the header plus two version blocks.
            /// </summary>
            public MKHI_MSG_HEADER header;
            public FW_VERSION_SPS version;

            public byte[] ToBytes()
            {
                return MkhiHeci.GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                MkhiHeci.SetBytes(data, ref this);
            }
        }

        /// <summary>
        /// With Pack = 1, this marshals to 4 + 2 + 1 + 1 = 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FWCAPS_GET_RULE
        {
            public MKHI_MSG_HEADER header;
            public ushort RuleTypeId;
            public byte FeatureId;
            public byte Reserved;

            public byte[] ToBytes()
            {
                return MkhiHeci.GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                MkhiHeci.SetBytes(data, ref this);
            }
        }

        /// <summary>
        /// With Pack = 1, this marshals to 13 bytes, and RuleData sits unaligned at offset 9.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FWCAPS_GET_RULE_ACK
        {
            public MKHI_MSG_HEADER header;
            public ushort RuleTypeId;
            public byte FeatureId;
            public byte Reserved;
            public byte RuleDataLen;
            public uint RuleData;

            public byte[] ToBytes()
            {
                return MkhiHeci.GetBytes(this);
            }

            public void SetBytes(byte[] data)
            {
                MkhiHeci.SetBytes(data, ref this);
            }
        }


        /// <summary>
        /// Uses default packing, but each block is 8 bytes with 2-byte alignment, so no padding
        /// appears and the struct is 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FW_VERSION
        {
            public FW_VERSION_BLOCK Code;
            public FW_VERSION_BLOCK NFTP;
            public FW_VERSION_BLOCK FITC;
        }

        /// <summary>
        /// Marshals to 8 bytes, with MajorHi placed before MajorLo. The same layout is passed by
        /// ref to the native SPS calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FW_VERSION_BLOCK
        {
            public ushort Minor;
            public byte MajorHi;
            public byte MajorLo;
            public ushort BuildNo;
            public ushort HotFix;
        }

        /// <summary>
        /// Marshals to 16 bytes, holding the code block and the NFTP block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FW_VERSION_SPS
        {
            public FW_VERSION_BLOCK Code;
            public FW_VERSION_BLOCK NFTP;
        }
    }
}
