/*
 * Queries the firmware-update command interface over HECI through the parent HeciWrapper and
 * decodes the version reply. SendHeciRequest puts a 32-bit command code in front of the payload
 * and hands it to the parent's transport. ExecuteCommand holds the parent's MasterLock for the
 * whole exchange and keeps a reply only when its status word is success and its command word is
 * one of four accepted reply codes. FWU_GetVersion reads fixed offsets of that reply into an
 * FwuVersion. The nested enums hold the status, command and platform-type codes.
 */
using System;
using System.IO;

namespace DiscoveryTool.DataAccess.MeData
{
    public class FwuInfo
    {
        /// <summary>
        /// Supplies both the lock that serializes requests and the transport that carries them.
        /// </summary>
        private readonly HeciWrapper parent;

        public FwuInfo(HeciWrapper parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Returns the raw reply bytes, typed as object, or null in three cases: no reply came
        /// back, the status word is not FWU_STATUS_SUCCESS, or the reply command is not in the
        /// accepted list. Callers cast the result back to byte[].
        /// </summary>
        private object ExecuteCommand(HeciCommand command, byte[] data)
        {
            // Holding the lock through both send and decode keeps this exchange from interleaving
            // with any other caller that locks the same object.
            lock (parent.MasterLock)
            {
                var result = SendHeciRequest(command, data);
                if (result == null)
                {
                    return null;
                }


                // Every reply begins with an 8-byte header: the reply command in bytes 0 to 3 and
                // the status in bytes 4 to 7, both read in host byte order.
                var responseCommand = (HeciCommand) BitConverter.ToInt32(result, 0);
                var heciStatus = (FWU_STATUS) BitConverter.ToInt32(result, 4);

                if (heciStatus != FWU_STATUS.FWU_STATUS_SUCCESS)
                {
                    return null;
                }

                // Each reply code is its request code plus one, so FWU_GET_VERSION (0x00) is
                // answered by FWU_GET_VERSION_REPLY (0x01). A successful reply with any other
                // code, such as FWU_START_REPLY, still yields null.
                switch (responseCommand)
                {
                    case HeciCommand.FWU_GET_VERSION_REPLY:
                    case HeciCommand.FWU_GET_FEATURE_CAPABILITY_REPLY:
                    case HeciCommand.FWU_GET_PLATFORM_TYPE_REPLY:
                    case HeciCommand.GET_ME_FWU_INFO_REPLY:
                        return result;
                }

                return null;
            }
        }

        /// <summary>
        /// Sends the request to the HECI driver.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private byte[] SendHeciRequest(HeciCommand command, byte[] data)
        {
            // A null payload becomes empty, so only the 4-byte command code is sent.
            if (data == null)
            {
                data = new byte[0];
            }

            // BinaryWriter always writes little-endian, so FWU_GET_INFO (0x08) with no payload
            // becomes the request bytes 08 00 00 00.
            var stream = Utils.GetBinaryWriter();
            stream.Write((uint) command);
            stream.Write(data);

            // ToArray copies the written bytes out of the writer's MemoryStream before the writer
            // goes back to Utils, so the request no longer depends on the writer. The cast
            // requires the writer to be backed by a MemoryStream.
            data = ((MemoryStream) stream.BaseStream).ToArray();
            Utils.RecycleBinaryWriter(stream);

            // A null reply from the parent passes straight up, and ExecuteCommand then returns
            // null.
            data = parent.ExecuteCommand(data, 2000);
            return data;
        }

        /// <summary>
        /// Returns null when the exchange fails. Otherwise it reads five uint32 fields at offsets 8
        /// to 24 and four uint16 fields at offsets 28 to 34, so the reply must hold at least 36
        /// bytes. Example: bytes 28 to 35 of 0B 00 08 00 50 00 B4 05 give FwVersion 11.8.80.1460.
        /// </summary>
        public FwuVersion FWU_GetVersion()
        {
            var version = ExecuteCommand(HeciCommand.FWU_GET_VERSION, null);
            if (version == null)
            {
                return null;
            }

            return new FwuVersion
            {
                Sku = BitConverter.ToUInt32((byte[]) version, 8),
                PchVer = BitConverter.ToUInt32((byte[]) version, 12),
                Vendor = BitConverter.ToUInt32((byte[]) version, 16),
                LastFwUpdateStatus = BitConverter.ToUInt32((byte[]) version, 20),
                HwSku = BitConverter.ToUInt32((byte[]) version, 24),
                FwVersion = new Version(
                    BitConverter.ToUInt16((byte[]) version, 28),
                    BitConverter.ToUInt16((byte[]) version, 30),
                    BitConverter.ToUInt16((byte[]) version, 32),
                    BitConverter.ToUInt16((byte[]) version, 34))
            };
        }

        /// <summary>
        /// Fields appear in the same order as in the reply, following the 8-byte header.
        /// </summary>
        public class FwuVersion
        {
            public uint Sku;
            public uint PchVer;
            public uint Vendor;
            public uint LastFwUpdateStatus;
            public uint HwSku;
            public Version FwVersion;
        }

        /// <summary>
        /// ExecuteCommand compares only against FWU_STATUS_SUCCESS, and every other value makes it
        /// return null. The remaining names fall into two ranges, 5 to 190 and 513 to 589.
        /// </summary>
        public enum FWU_STATUS
        {
            FWU_STATUS_SUCCESS = 0,
            FWU_STATUS_SIZE_ERROR = 5,
            FWU_STATUS_NOT_AVAILABLE = 29,
            FWU_STATUS_NOT_FOUND = 129,
            FWU_STATUS_INVALID_ACCESS = 132,
            FWU_STATUS_INVALID_HANDLE = 131,
            FWU_STATUS_INVALID_PARAMS = 133,
            FWU_STATUS_DEVICE_ERROR = 139,
            FWU_STATUS_BUFFER_TOO_SMALL = 143,
            FWU_STATUS_INVALID_COMMAND = 141,
            FWU_STATUS_INVALID_BUFFER = 145,
            FWU_STATUS_ALREADY_STARTED = 149,
            FWU_STATUS_FAILURE = 158,
            FWU_STATUS_IMAGE_INVALID = 165,
            FWU_STATUS_OUT_OF_MEMORY = 190,

            FWU_STATUS_UPDATE_IMAGE_INVALID = 513,
            FWU_STATUS_UPDATE_INTEGRITY_FAILURE = 514,
            FWU_STATUS_UPDATE_SKU_MISMATCH = 515,
            FWU_STATUS_UPDATE_FW_VERSION_MISMATCH = 516,
            FWU_STATUS_UPDATE_GENERAL_FAILURE = 517,
            FWU_STATUS_UPDATE_OUT_OF_RESOURCES = 518,
            FWU_STATUS_UPDATE_ERROR_CREATING_FT = 520,
            FWU_STATUS_UPDATE_SAL_NOTIFICATION_ERROR = 521,
            FWU_STATUS_UPDATE_FLASH_CODE_PARTITION_INVALID = 528,
            FWU_STATUS_UPDATE_FLASH_NFT_PARTITION_INVALID = 529,
            FWU_STATUS_UPDATE_ILLEGAL_IMAGE_LENGTH = 530,
            FWU_STATUS_UPDATE_HOST_RESET_REQUIRED = 532,
            FWU_STATUS_UPDATE_DOWNGRADE_VETOED = 537,
            FWU_STATUS_UPDATE_WRITE_FILE_FAILURE = 554,
            FWU_STATUS_UPDATE_READ_FILE_FAILURE = 555,
            FWU_STATUS_UPDATE_PARTITION_LAYOUT_NOT_COMPATIBLE = 557,
            FWU_STATUS_UPDATE_FW_UPDATE_IS_DISABLED = 559,
            FWU_STATUS_UPDATE_PASSWORD_NOT_MATCHED = 560,
            FWU_STATUS_UPDATE_PASSWORD_EXCEED_MAXIMUM_RETRY = 561,
            FWU_STATUS_UPDATE_UPV_VERSION_MISMATCHED = 563,
            FWU_STATUS_UPDATE_REJ_IPU_FULL_UPDATE_NEEDED = 566,
            FWU_STATUS_UPDATE_IPU_NAMEID_NOT_FOUND = 567,
            FWU_STATUS_UPDATE_RESTORE_POINT_INVALID = 568,
            FWU_STATUS_UPDATE_RESTORE_POINT_OPERATION_NOT_ALLOWED = 570,
            FWU_STATUS_UPDATE_REJECT_RESTORE_POINT_REQUEST_FLASH_IN_RECOVERY = 575,
            FWU_STATUS_UPDATE_REJECTED_WRONG_UPDATE_OPERATION = 581,
            FWU_STATUS_UPDATE_REJECT_UPDATE_PG_IN_PROGRESS = 589
        }

        /// <summary>
        /// Requests take even codes and each reply takes the next odd code.
        /// </summary>
        public enum HeciCommand
        {
            FWU_GET_VERSION = 0x00, // Get FWU module version, supported commands and status
            FWU_GET_VERSION_REPLY = 0x01,
            FWU_START = 0x02, // Start FW Update, used to check if FW is updatevable
            FWU_START_REPLY = 0x03,
            FWU_DATA = 0x04, // FW Update data
            FWU_DATA_REPLY = 0x05,
            FWU_END = 0x06, // FW Update end
            FWU_END_REPLY = 0x07,
            FWU_GET_INFO = 0x08, // Get FW partition layout
            FWU_GET_INFO_REPLY = 0x9,
            FWU_GET_FEATURE_STATE = 0x0A, // Get FWU FEATURE_STATE_DATA
            FWU_GET_FEATURE_STATE_REPLY = 0x0B,
            FWU_GET_FEATURE_CAPABILITY = 0x0C, // Get FWU FEATURE_CAPABILITY_DATA
            FWU_GET_FEATURE_CAPABILITY_REPLY = 0x0D,
            FWU_GET_PLATFORM_TYPE = 0x0E, // Get PLATFORM_TYPE_DATA
            FWU_GET_PLATFORM_TYPE_REPLY = 0x0F,
            FWU_VERIFY_OEMID = 0x10, // Perform OEM ID verification by using the given hash
            FWU_VERIFY_OEMID_REPLY = 0x11,
            FWU_GET_OEMID = 0x12, // Get PCHC OEMID
            FWU_GET_OEMID_REPLY = 0x13,
            FWU_IMAGE_COMPATABILITY_CHECK = 0x14, // Check if IFWI in staging partition is compatble with target SKU
            FWU_IMAGE_COMPATABILITY_CHECK_REPLY = 0x15,
            FWU_GET_UPDATE_DATA_EXTENSION = 0x16, // Get data for FW update dialog for compatible images
            FWU_GET_UPDATE_DATA_EXTENSION_REPLY = 0x17,
            FWU_GET_RESTORE_POINT_IMAGE = 0x18, // Get restorepoint image information if any
            FWU_GET_RESTORE_POINT_IMAGE_REPLY = 0x19,
            FWU_GET_IPU_PT_ATTRB = 0x1A, // Get PT partition attribute for IPU
            FWU_GET_IPU_PT_ATTRB_REPLY = 0x1B,
            FWU_GET_FWU_INFO_STATUS = 0x1C, // Get FWU INFO and STATUS
            FWU_GET_FWU_INFO_STATUS_REPLY = 0x1D,
            GET_ME_FWU_INFO = 0x1E, // Get ME FWU INFO from xml file or hardcode value
            GET_ME_FWU_INFO_REPLY = 0x1F,
            FWU_CONFIRM_LIVE_PING = 0x20, // Set DCMI/AMT BIOS Status to "In-BIOS AMT_FW FLASH_UPDATE_IN_PROGRESS"
            FWU_CONFIRM_LIVE_PING_REPLY = 0x21, // before SecureErase and IPU, and send back reply
            FWU_VERIFY_PWD = 0x22, // Verify given password as required by the recovery image
            FWU_VERIFY_PWD_REPLY = 0x23,
            FWU_GET_RESTORE_POINT_IMAGE_DATA = 0x24, // Extract restore point image
            FWU_GET_RESTORE_POINT_IMAGE_DATA_REPLY = 0x25
        }
        /// <summary>
        /// The values are not contiguous (0, 2, 3, 4, 15), so casting any other number yields an
        /// unnamed member.
        /// </summary>
        public enum PlatformType
        {
            NoSku = 0x0,
            Slim = 0x2,
            Small = 0x3,
            Full = 0x4,
            Test = 0xF
        }
    }
}
