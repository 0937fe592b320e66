/*
 * Plans a firmware and BTOM update for one system. Setup fetches the firmware bundle and the BTOM
 * image. With checkFirst, it splits the bundle into parts and keeps the flash, memory map and
 * feature code release parts. GetFileChecks builds queries for those parts, and each reply passed
 * to ProcessFileCheck clears the matching Send flag when the device already holds an identical
 * part. GetFileTransferMessages then packetizes the remaining parts, followed by the BTOM image,
 * so Setup must run first and replies must be processed before it.
 */
using ATCFirmwareFile;
using IxlaRo.MessagingStack.MessageData;
using MivaZo.Logic;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxsaRia.Bluetooth
{
    public class SystemUpdatePlanner
    {
        /// <summary>
        /// Set in Setup; it decides whether parts are filtered and which packet generation call is
        /// used.
        /// </summary>
        private bool checkFirst;
        private BtomFile fwFile;
        private byte[] btomData;

        public ATCFirmwareFile.FwFile FeatureCodeFile { get; set; }

        public ATCFirmwareFile.FwFile MemoryMapFile { get; set; }

        public ATCFirmwareFile.FwFile FlashFile { get; set; }

        public bool SendFlashFile { get; set; }

        public bool SendMemoryMapFile { get; set; }

        public bool SendFeatureCodeFile { get; set; }

        /// <summary>
        /// Holds the decoded bundle parts; GetFWFile removes skipped parts from this list in place.
        /// </summary>
        private List<ATCFirmwareFile.FwFile> FirmwareFiles = new List<ATCFirmwareFile.FwFile>();

        /// <summary>
        /// Resets all three Send flags to true, so a reused planner starts over. Returns false when
        /// a found part has no CRC, while a missing part counts as acceptable. Without checkFirst,
        /// the three part properties are not reassigned here.
        /// </summary>
        public async Task<bool> Setup(bool checkFirst, int systemID)
        {
            this.checkFirst = checkFirst;
            SendFlashFile = true;
            SendMemoryMapFile = true;
            SendFeatureCodeFile = true;
            // The bundle is fetched before decoding because its FileData is what gets split into
            // parts.
            fwFile = await SystemUpdateUtil.GetFwFile(systemID);
            
            if (checkFirst)
            {
                FirmwareFiles = FwHelper.Decode(fwFile.FileData);
                FeatureCodeFile = FindFwFile(FileProperties.FileTypes.FC_RELEASE);
                MemoryMapFile = FindFwFile(FileProperties.FileTypes.MEMMAP);
                FlashFile = FindFwFile(FileProperties.FileTypes.FLASH);
            }
            btomData = await SystemUpdateUtil.GetBTOMSystem(systemID);
            return ((FeatureCodeFile == null || FeatureCodeFile.CRC != null) && (MemoryMapFile == null || MemoryMapFile.CRC != null) && (FlashFile == null || FlashFile.CRC != null));
        }

        /// <summary>
        /// Returns the first part of the given type, or null when there is none.
        /// </summary>
        private ATCFirmwareFile.FwFile FindFwFile(FileProperties.FileTypes fileType)
        {
            foreach (var part in FirmwareFiles)
            {
                if (part.Properties.FileType == fileType)
                    return part;
            }
            return null;
        }

        /// <summary>
        /// Replies that fail to decode are ignored. A flag is only ever cleared here, never set
        /// back, until the next Setup.
        /// </summary>
        public void ProcessFileCheck(byte[] message)
        {
            var fileCheck = FileTransferUtil.DecodeFileCheck(message);
            if (fileCheck != null)
            {
                if (fileCheck.FileType == FileCheck.IBridgeFileTypes.FLASH && ValidFile(fileCheck, FlashFile))
                    SendFlashFile = false;
                if (fileCheck.FileType == FileCheck.IBridgeFileTypes.MEMMAP && ValidFile(fileCheck, MemoryMapFile))
                    SendMemoryMapFile = false;
                if (fileCheck.FileType == FileCheck.IBridgeFileTypes.FC_REL && ValidFile(fileCheck, FeatureCodeFile))
                    SendFeatureCodeFile = false;
            }
        }

        /// <summary>
        /// The device copy matches only with status 0 and equal CRC, version and configuration, so
        /// a part without a CRC never matches.
        /// </summary>
        private bool ValidFile(FileCheck filecheck, ATCFirmwareFile.FwFile originalFile)
        {
            if (filecheck.Status == 0 && originalFile.CRC != null && filecheck.CRC == originalFile.CRC 
                && filecheck.Version == originalFile.Properties.Version && filecheck.Configuration == originalFile.Properties.Configuration)
                    return true;
            return false;
        }

        /// <summary>
        /// Builds one single-message list per part that has a CRC, in the order flash, feature
        /// code, memory map, so the array holds zero to three entries.
        /// </summary>
        public List<byte[]>[] GetFileChecks()
        {
            var fileChecks = new List<List<byte[]>>();
            FileCheck fileCheck;
            if(FlashFile != null && FlashFile.CRC != null)
            {
                fileCheck = new FileCheck()
                {
                    Configuration = (short)FlashFile.Properties.Configuration, 
                    Version = (short)FlashFile.Properties.Version,
                    CRC = FlashFile.CRC.Value, 
                    FileType = FileCheck.IBridgeFileTypes.FLASH
                };
                var packet = new List<byte[]>();
                packet.Add(FileTransferUtil.EncodeFileCheck(fileCheck));
                fileChecks.Add(packet);
            }
            if (FeatureCodeFile != null && FeatureCodeFile.CRC != null)
            {
                fileCheck = new FileCheck()
                {
                    Configuration = (short)FeatureCodeFile.Properties.Configuration,
                    Version = (short)FeatureCodeFile.Properties.Version,
                    CRC = FeatureCodeFile.CRC.Value,
                    FileType = FileCheck.IBridgeFileTypes.FC_REL
                };
                var packet = new List<byte[]>();
                packet.Add(FileTransferUtil.EncodeFileCheck(fileCheck));
                fileChecks.Add(packet);
            }
            if (MemoryMapFile != null && MemoryMapFile.CRC != null)
            {
                fileCheck = new FileCheck()
                {
                    Configuration = (short)MemoryMapFile.Properties.Configuration,
                    Version = (short)MemoryMapFile.Properties.Version,
                    CRC = MemoryMapFile.CRC.Value,
                    FileType = FileCheck.IBridgeFileTypes.MEMMAP
                };
                var packet = new List<byte[]>();
                packet.Add(FileTransferUtil.EncodeFileCheck(fileCheck));
                fileChecks.Add(packet);
            }
            return fileChecks.ToArray();
        }

        public List<byte[]> GetFWFile()
        {
            if (checkFirst)
            {
                // The timeout shrinks by the weight of each skipped part: flash 1, memory map 4,
                // feature code 2. Skipping flash and memory map leaves 7 - 1 - 4 = 2 seconds.
                uint timeoutInSeconds = 7;
                if (!SendFlashFile)
                {
                    FirmwareFiles.RemoveAll(part => part.Properties.FileType == FileProperties.FileTypes.FLASH);
                    timeoutInSeconds--;
                }
                if (!SendMemoryMapFile)
                {
                    FirmwareFiles.RemoveAll(part => part.Properties.FileType == FileProperties.FileTypes.MEMMAP);
                    timeoutInSeconds -= 4;
                }
                if (!SendFeatureCodeFile)
                {
                    // Both feature code types are dropped, though only the release part was
                    // checked.
                    FirmwareFiles.RemoveAll(part => part.Properties.FileType == FileProperties.FileTypes.FC 
                        || part.Properties.FileType == FileProperties.FileTypes.FC_RELEASE);
                    timeoutInSeconds -= 2;
                }
                // When nothing is left to send, the result is null, which GetFileTransferMessages
                // skips.
                if (FirmwareFiles.Count == 0)
                {
                    return null;
                }
                return FileTransferUtil.GenerateFileTransferPackets(ATCFirmwareFile.FwHelper.Encode(FirmwareFiles), (byte)fwFile.FileType,(byte)IxlaRo.MessagingStack.MessagingEnums.MessageTypes.BtomFile, timeoutInSeconds);
            }
            else
            {
                // Without a check, the whole bundle is sent unchanged and no timeout argument is
                // passed.
                return FileTransferUtil.GenerateFileTransferPackets(fwFile.FileData, (byte)fwFile.FileType, (byte)IxlaRo.MessagingStack.MessagingEnums.MessageTypes.BtomFile);
            }
        }

        public List<byte[]> GetBTOMFile()
        {
            if (checkFirst)
            {
                // A timeout of 0 is passed whenever the check ran.
                return FileTransferUtil.GenerateFileTransferPackets(btomData, (byte)BtomFile.BtomFileTypes.BIN, (byte)IxlaRo.MessagingStack.MessagingEnums.MessageTypes.BtomFile, 0);
            }
            return FileTransferUtil.GenerateFileTransferPackets(btomData, (byte)BtomFile.BtomFileTypes.BIN, (byte)IxlaRo.MessagingStack.MessagingEnums.MessageTypes.BtomFile);
        }

        /// <summary>
        /// Firmware packets come before BTOM packets, and the BTOM image is always included.
        /// </summary>
        public List<byte[]>[] GetFileTransferMessages()
        {
            var btommessages = new List<List<byte[]>>();
            var messages = GetFWFile();
            if(messages != null)
                btommessages.Add(messages);
            btommessages.Add(GetBTOMFile());
            return btommessages.ToArray();
        }
    }
}
