// Stands in for a coach device (plain stand-in): its side of the three update paths. A Pi coach (type 1)
// answers the software message (or pushes an internet install itself), reports its download's progress
// until Complete, restarts (drops the link for a while) and comes back running that software. A Btom coach (types 2, 3) answers the system install's file checks with the parts it holds,
// acknowledges every 134-byte packet, installs the ATC firmware set (read with the project's FwHelper)
// and the BTOM image (its first 4 bytes name the system), then reports Processing done; and for its
// Bluetooth module it takes the buttonless DFU entry, comes back as "DfuTarg" with the Nordic Secure
// DFU control point and packet characteristics, answers select, PRN, create, checksum (the CRC32 of
// what it received), execute, and restarts running the announced software.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ATCFirmwareFile;
using Force.Crc32;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using Plugin.BLE.Wire;
using SoldeVo;
using SoldeVo.Enums;
using MessageTypes = IxlaRo.MessagingStack.MessagingEnums.MessageTypes;

namespace Coach
{
    public partial class CoachDevice
    {
        private static readonly Guid ControlPointCharacteristic = new Guid("8ec90001-f315-4f60-9fb8-838830daea50");
        private static readonly Guid PacketCharacteristic = new Guid("8ec90002-f315-4f60-9fb8-838830daea50");
        private const string BootloaderName = "DfuTarg";
        private const byte FilePacket = (byte)MessageTypes.BtomFile;
        private const byte FileCheckRequest = (byte)MessageTypes.FileCheck;
        private const byte BtomImageFile = (byte)BtomFile.BtomFileTypes.BIN;
        private const int FilePayload = 128;
        private const byte FileTransferAck = 0x06;
        private const int CommandObjectSize = 256;
        private const int DataObjectSize = 4096;

        /// <summary>The software the coach runs (null: the one it was built with), and the one a Btom
        /// coach was told of before its DFU.</summary>
        private SoftwareInformation software;
        private SoftwareInformation announcedSoftware;

        /// <summary>The system parts the coach holds, by file-check type.</summary>
        private readonly Dictionary<FileCheck.IBridgeFileTypes, FileCheck> systemParts = new Dictionary<FileCheck.IBridgeFileTypes, FileCheck>();
        private byte receivingType;
        private int receivingPackets;
        private List<byte> receiving;

        private bool inBootloader;
        private readonly List<byte> dfuInit = new List<byte>();
        private readonly List<byte> dfuImage = new List<byte>();
        private int dfuObjectType;
        private int dfuObjectStart;

        /// <summary>The software message (21): a Pi coach refuses (Id 0) the software it already runs,
        /// else takes it and installs it; a Btom coach echoes it and waits for the DFU.</summary>
        private void AnswerSoftwareUpdate(Link link, SoftwareUpdate update)
        {
            var info = update?.SoftwareInfo;
            if (info == null)
            {
                return;
            }
            if (options.Type != 1)
            {
                announcedSoftware = info;
                Send(link, new Message(MessageTypes.CoachSoftwareUpdate, new SoftwareUpdate { SoftwareInfo = info }));
                return;
            }
            bool held = software != null && software.Id == info.Id;
            Send(link, new Message(MessageTypes.CoachSoftwareUpdate, new SoftwareUpdate { SoftwareInfo = held ? new SoftwareInformation() : info }));
            if (!held)
            {
                _ = InstallAsync(link, info);
            }
        }

        /// <summary>A coach-pushed internet install: tells the phone (SendInternetInstallInfo), then installs.</summary>
        public bool PushInstall(int softwareId, string tag)
        {
            var info = new SoftwareInformation { Id = softwareId, Tag = tag };
            Link link;
            lock (sync)
            {
                link = current;
            }
            Send(link, new Message(MessageTypes.SendInternetInstallInfo, new SoftwareUpdate { SoftwareInfo = info }));
            if (link != null)
            {
                _ = InstallAsync(link, info);
            }
            return link != null;
        }

        /// <summary>A Pi coach's download: three steps of half a second, each reported as that much progress.</summary>
        private async Task DownloadAsync(Link link, double step)
        {
            for (int i = 0; i < 3; i++)
            {
                await Task.Delay(500).ConfigureAwait(false);
                Send(link, new Message(MessageTypes.ProgressUpdate, new ProgressStatusUpdate { ProgressAmount = step }));
            }
        }

        /// <summary>Downloads the software (its progress as ProgressUpdate steps, then Complete) and restarts running it.</summary>
        private async Task InstallAsync(Link link, SoftwareInformation info)
        {
            await DownloadAsync(link, 25).ConfigureAwait(false);
            Send(link, new Message(MessageTypes.ProgressUpdate, new ProgressStatusUpdate { ProgressAmount = 5, Complete = true }));
            await RestartWithAsync(info).ConfigureAwait(false);
        }

        private async Task RestartWithAsync(SoftwareInformation info)
        {
            await Task.Delay(1000).ConfigureAwait(false);
            GoOutOfRange();
            lock (sync)
            {
                software = info;
            }
            await Task.Delay(3000).ConfigureAwait(false);
            ComeBackInRange();
            Console.WriteLine("Restarted with software {0} ({1}).", info.Id, info.Tag);
        }

        /// <summary>
        /// A system install's frame on a Btom coach's main write characteristic: a file check
        /// [37][type][config i16][version i16], a group header [33][fileType][packets i32](+[timeout u32])
        /// or a data packet [33][fileType][seq i32][128 bytes]. False for any other message.
        /// </summary>
        private bool TakeFilePacket(Link link, byte[] bytes)
        {
            if (options.Type == 1 || bytes.Length < 6 || (bytes[0] != FilePacket && bytes[0] != FileCheckRequest))
            {
                return false;
            }
            lock (sync)
            {
                if (bytes[0] == FileCheckRequest)
                {
                    SendRaw(link, FileCheckReply(bytes));
                    return true;
                }
                if (bytes.Length <= 10)
                {
                    receivingType = bytes[1];
                    receivingPackets = BitConverter.ToInt32(bytes, 2);
                    receiving = new List<byte>();
                }
                else
                {
                    receiving?.AddRange(bytes.Skip(6));
                }
                SendRaw(link, bytes.Take(6).Concat(new byte[] { FileTransferAck }).ToArray());
                if (receiving != null && receiving.Count >= receivingPackets * FilePayload)
                {
                    Install(link, receivingType, receiving.ToArray());
                    receiving = null;
                }
            }
            return true;
        }

        /// <summary>[37][type][config i16][version i16][crc u16][status]: the held part, status 0, or
        /// the asked config and version with status 1 when the coach has no such part.</summary>
        private byte[] FileCheckReply(byte[] request)
        {
            var reply = new byte[9];
            Array.Copy(request, reply, 6);
            if (systemParts.TryGetValue((FileCheck.IBridgeFileTypes)request[1], out var part))
            {
                BitConverter.GetBytes(part.Configuration).CopyTo(reply, 2);
                BitConverter.GetBytes(part.Version).CopyTo(reply, 4);
                BitConverter.GetBytes(part.CRC).CopyTo(reply, 6);
            }
            else
            {
                reply[8] = 1;
            }
            return reply;
        }

        /// <summary>A received group: the BTOM image ends the install (the coach switches to the system
        /// it names and reports Processing done); any other is the ATC firmware set, whose parts are kept.</summary>
        private void Install(Link link, byte fileType, byte[] data)
        {
            if (fileType != BtomImageFile)
            {
                foreach (var file in FwHelper.Decode(data).Where(f => f.Properties != null && f.CRC != null))
                {
                    FileCheck.IBridgeFileTypes type;
                    switch (file.Properties.FileType)
                    {
                        case FileProperties.FileTypes.FLASH: type = FileCheck.IBridgeFileTypes.FLASH; break;
                        case FileProperties.FileTypes.MEMMAP: type = FileCheck.IBridgeFileTypes.MEMMAP; break;
                        case FileProperties.FileTypes.FC_RELEASE: type = FileCheck.IBridgeFileTypes.FC_REL; break;
                        default: continue;
                    }
                    systemParts[type] = new FileCheck { FileType = type, Configuration = (short)file.Properties.Configuration, Version = (short)file.Properties.Version, CRC = file.CRC.Value };
                    Console.WriteLine("Installed {0} (CRC {1:X4}).", file.Filename, file.CRC.Value);
                }
                return;
            }
            InstalledSystem(link, data.Length >= 4 ? BitConverter.ToInt32(data, 0) : systemId);
        }

        /// <summary>A Pi coach's system install (COACH_UPDATE): it fetches the system itself, reporting progress.</summary>
        private async Task InstallSystemAsync(Link link, int id)
        {
            await DownloadAsync(link, 30).ConfigureAwait(false);
            lock (sync)
            {
                InstalledSystem(link, id);
            }
        }

        /// <summary>The coach switches to the installed system and, its name, software and system in place,
        /// is configured; it reports Processing done.</summary>
        private void InstalledSystem(Link link, int id)
        {
            systemId = id;
            LoadUi();
            state = CoachConfigState.Configured;
            Console.WriteLine("Installed system {0}.", systemId);
            Send(link, new Message(MessageTypes.Processing, new Processing { IsDone = true }));
        }

        /// <summary>Queues a payload for reading and notifies its 4-byte length on the write characteristic.</summary>
        private void SendRaw(Link link, byte[] payload)
        {
            if (!link.Subscribed)
            {
                return;
            }
            var length = BitConverter.GetBytes(payload.Length);
            try
            {
                lock (link)
                {
                    link.Outgoing.Enqueue(length.Concat(payload).ToArray());
                    link.Wire.Send(new WireFrame { Op = WireOps.Notify, Service = mainService, Characteristic = WriteCharacteristic, Data = length });
                }
            }
            catch (Exception)
            {
                // The link has dropped; its reader ends it.
            }
        }

        /// <summary>
        /// Answers the frames of the Btom coach's DFU: the buttonless entry (indicated 20 01 01, then
        /// the coach restarts into its bootloader) and, while in the bootloader, its name, services and
        /// control point and packet characteristics. False for frames Answer takes.
        /// </summary>
        private bool AnswerUpdate(Link link, WireFrame frame)
        {
            if (options.Type == 1)
            {
                return false;
            }
            lock (sync)
            {
                if (!inBootloader)
                {
                    if (frame.Op != WireOps.Write || frame.Service != DfuService || frame.Characteristic != ButtonlessCharacteristic)
                    {
                        return false;
                    }
                    bool enter = frame.Data != null && frame.Data.Length == 1 && frame.Data[0] == 0x01;
                    link.Wire.Send(new WireFrame { Op = WireOps.Write });
                    link.Wire.Send(new WireFrame { Op = WireOps.Notify, Service = DfuService, Characteristic = ButtonlessCharacteristic, Data = new byte[] { 0x20, frame.Data?.FirstOrDefault() ?? 0, (byte)(enter ? 0x01 : 0x02) } });
                    if (enter)
                    {
                        _ = EnterBootloaderAsync(link);
                    }
                    return true;
                }

                switch (frame.Op)
                {
                    case WireOps.Name:
                        link.Wire.Send(new WireFrame { Op = WireOps.Name, Name = BootloaderName });
                        return true;
                    case WireOps.Services:
                        link.Wire.Send(new WireFrame
                        {
                            Op = WireOps.Services,
                            Services = new List<WireService>
                            {
                                new WireService
                                {
                                    Service = DfuService,
                                    Characteristics =
                                    {
                                        new WireCharacteristic { Characteristic = ControlPointCharacteristic, Properties = { "write", "notify" } },
                                        new WireCharacteristic { Characteristic = PacketCharacteristic, Properties = { "write" } },
                                    }
                                }
                            }
                        });
                        return true;
                    case WireOps.Subscribe:
                    case WireOps.Unsubscribe:
                        if (frame.Service != DfuService || frame.Characteristic != ControlPointCharacteristic)
                        {
                            return false;
                        }
                        link.Wire.Send(new WireFrame { Op = frame.Op });
                        return true;
                    case WireOps.Write:
                        if (frame.Service == DfuService && frame.Characteristic == PacketCharacteristic)
                        {
                            (dfuObjectType == 1 ? dfuInit : dfuImage).AddRange(frame.Data ?? new byte[0]);
                            link.Wire.Send(new WireFrame { Op = WireOps.Write });
                            return true;
                        }
                        if (frame.Service == DfuService && frame.Characteristic == ControlPointCharacteristic)
                        {
                            link.Wire.Send(new WireFrame { Op = WireOps.Write });
                            AnswerControlPoint(link, frame.Data ?? new byte[0]);
                            return true;
                        }
                        return false;
                }
                return false;
            }
        }

        private async Task EnterBootloaderAsync(Link link)
        {
            await Task.Delay(200).ConfigureAwait(false);
            lock (sync)
            {
                inBootloader = true;
                dfuInit.Clear();
                dfuImage.Clear();
                link.Wire.Dispose();
                current = current == link ? null : current;
            }
            Console.WriteLine("Restarted into the bootloader as {0}.", BootloaderName);
        }

        /// <summary>
        /// Nordic Secure DFU control point: each request is answered by a notification
        /// [0x60][opcode][result] (result 1 success, 2 opcode not supported) with select's
        /// [max size u32][offset u32][crc32 u32] or checksum's [offset u32][crc32 u32]. The checksum
        /// covers the current object type's bytes so far (the init packet, or the whole image).
        /// Executing a data object shorter than the maximum ends the image; the coach then restarts.
        /// </summary>
        private void AnswerControlPoint(Link link, byte[] request)
        {
            byte opcode = request.Length > 0 ? request[0] : (byte)0;
            var objectBytes = dfuObjectType == 1 ? dfuInit : dfuImage;
            IEnumerable<byte> payload = new byte[0];
            byte result = 0x01;
            bool imageDone = false;
            switch (opcode)
            {
                case 0x06: // select
                    dfuObjectType = request.Length > 1 ? request[1] : 0;
                    objectBytes = dfuObjectType == 1 ? dfuInit : dfuImage;
                    payload = BitConverter.GetBytes(dfuObjectType == 1 ? CommandObjectSize : DataObjectSize)
                        .Concat(BitConverter.GetBytes(objectBytes.Count))
                        .Concat(BitConverter.GetBytes(Crc32Algorithm.Compute(objectBytes.ToArray())));
                    break;
                case 0x02: // set packet receipt notification: none are sent either way
                    break;
                case 0x01: // create
                    dfuObjectType = request.Length > 1 ? request[1] : 0;
                    if (dfuObjectType == 1)
                    {
                        dfuInit.Clear();
                    }
                    dfuObjectStart = dfuImage.Count;
                    break;
                case 0x03: // calculate checksum
                    payload = BitConverter.GetBytes(objectBytes.Count).Concat(BitConverter.GetBytes(Crc32Algorithm.Compute(objectBytes.ToArray())));
                    break;
                case 0x04: // execute
                    if (dfuObjectType == 1)
                    {
                        dfuImage.Clear();
                    }
                    else
                    {
                        imageDone = dfuImage.Count - dfuObjectStart < DataObjectSize;
                    }
                    break;
                default:
                    result = 0x02;
                    break;
            }
            link.Wire.Send(new WireFrame { Op = WireOps.Notify, Service = DfuService, Characteristic = ControlPointCharacteristic, Data = new byte[] { 0x60, opcode, result }.Concat(payload).ToArray() });
            if (imageDone)
            {
                Console.WriteLine("Received a {0}-byte image, CRC32 {1:X8}.", dfuImage.Count, Crc32Algorithm.Compute(dfuImage.ToArray()));
                _ = LeaveBootloaderAsync(link);
            }
        }

        private async Task LeaveBootloaderAsync(Link link)
        {
            await Task.Delay(200).ConfigureAwait(false);
            lock (sync)
            {
                inBootloader = false;
                software = announcedSoftware ?? software;
                announcedSoftware = null;
                // The image begins with its build (the software's Tag), which the binary software message lacks.
                if (software != null)
                {
                    software.Tag = Encoding.ASCII.GetString(dfuImage.TakeWhile(b => b != 0).ToArray());
                }
                link.Wire.Dispose();
            }
            Console.WriteLine("Restarted with software {0} ({1}).", software?.Id, software?.Tag);
        }
    }
}
