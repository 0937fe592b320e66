/*
 * Runs a firmware update over Bluetooth LE. SendMessage unpacks a zip into an init (.dat) part and
 * a firmware (.bin) part. A chain of commands then goes to the control characteristic, and the
 * image bytes go in MTU-sized packets to the data characteristic. Outgoing commands and control
 * notifications share one concurrent queue, worked through in order by a loop started for each
 * transfer. OnMessageReceived checks each reply against State and FileTransferState and queues the
 * next step. Setup must run before SendMessage. FileTransferUtil separately cuts files into
 * numbered 134-byte packets and encodes or decodes file check messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Force.Crc32;
using IxlaRo;
using IxlaRo.MessagingStack.EventArgClasses;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace IxsaRia.Bluetooth
{

    /// <summary>
    /// Commands and replies use the control characteristic, and image bytes use the data
    /// characteristic. Because both directions pass through communicationQueue, a notification that
    /// arrives while a write is in flight is handled only after that write's job has left the
    /// queue.
    /// </summary>
    public class DfuSocket
    {
        private readonly Plugin.BLE.Abstractions.Contracts.IService service;
        /// <summary>
        /// Both characteristics are filled by Setup and set back to null by Teardown. Every
        /// transfer step dereferences them.
        /// </summary>
        private ICharacteristic dataCharacteristic;
        private ICharacteristic controlCharacteristic;
        readonly Guid dataGuid;
        readonly Guid controlGuid;


        /// <summary>
        /// Raised only while a transfer is running. Each progress event carries an 8-byte double,
        /// and the end of the transfer is reported with null arguments, so handlers must accept a
        /// null argument.
        /// </summary>
        public event EventHandler<RawMessageEventArgs> MessageReceived;
        /// <summary>
        /// Raised with null arguments for a write that throws, an unexpected reply, a failed CRC
        /// match or a zip without both parts.
        /// </summary>
        public event EventHandler WriteFailed;

        /// <summary>
        /// Reset to CheckInitProgress by each DfuTransfer request. It selects which reply form
        /// OnMessageReceived accepts next.
        /// </summary>
        private DfuState State;
        /// <summary>
        /// Only meaningful while State is SendFirmwareFile. For each data object it cycles
        /// CreateDataObject, SendDataChunk, VerifyDataChunk, FinalizeDataObject and then back to
        /// CreateDataObject.
        /// </summary>
        private FirmwareTransferState FileTransferState;


        /// <summary>
        /// Several codes share a value because their meaning depends on the byte position. Byte 0
        /// of a command is the opcode and byte 1 the object type. A reply starts with
        /// RESPONSE_CODE, then echoes the opcode, then gives the status.
        /// </summary>
        private readonly byte STATUS_OK = 0x01;
        private readonly byte CREATE_COMMAND = 0x01;
        private readonly byte INIT_PACKET = 0x01;
        private readonly byte PRN_COMMAND = 0x02;
        private readonly byte DATA_PACKET = 0x02;
        private readonly byte CALCULATE_CRC_COMMAND = 0x03;
        private readonly byte EXECUTE_COMMAND = 0x04;
        private readonly byte SELECT_COMMAND = 0x06;
        private readonly byte RESPONSE_CODE = 0x60;


        /// <summary>
        /// Filled from the zip entries in SendMessage and read by the transfer methods and CRC
        /// checks.
        /// </summary>
        private byte[] initFile;
        private byte[] firmwareFile;

        
        /// <summary>
        /// CRC-32 values of the init and firmware parts. They are computed just before each part is
        /// sent and compared with the value the device reports.
        /// </summary>
        private uint initFileCrcInt;
        private uint firmwareFileCrcInt;

        /// <summary>
        /// Largest single write to the data characteristic. Setup replaces the default of 20 with
        /// the value returned by the MTU request.
        /// </summary>
        private int packetSize = 20;
        private readonly int PACKET_HEADER_SIZE = 3;
        /// <summary>
        /// Counters for the firmware part. They are set by InitializeFirmwareTransfer once the
        /// device has reported its maximum object size, and until then firmwareDataSize stays at
        /// -1.
        /// </summary>
        private int chunkLength;
        private int lastChunkSize;
        private int dataObjectsToSend;
        private int dataObjectsSent;
        private int firmwareDataSize = -1;

        /// <summary>
        /// Offset in firmwareFile where the next data object starts.
        /// </summary>
        private int fileByteIndex;
        /// <summary>
        /// Set once every data object has been written. It turns on the whole-image CRC check and
        /// the finishing branch.
        /// </summary>
        private bool DoneSending;

        /// <summary>
        /// Percentage sent with each finished data object.
        /// </summary>
        private double ProgressStep = 0.0;
        /// <summary>
        /// Set to false while the worker loop handles a job and back to true afterwards.
        /// OnWriteFailed also sets it to true.
        /// </summary>
        private bool characteristicAvailable = true;
        /// <summary>
        /// Filled from the BLE callback, from SendMessage and from OnMessageReceived, and emptied
        /// only by the worker loop and OnWriteFailed.
        /// </summary>
        private ConcurrentQueue<BleJob> communicationQueue;
        /// <summary>
        /// The worker loop keeps running only while communicate is true and bleThread is still the
        /// Thread it started on.
        /// </summary>
        private bool communicate = false;
        private Thread bleThread;

        /// <summary>
        /// Only stores the arguments. No Bluetooth access happens until Setup.
        /// </summary>
        public DfuSocket(IService service, Guid controlGuid, Guid dataGuid)
        {
            this.service = service;
            this.dataGuid = dataGuid;
            this.controlGuid = controlGuid;

            communicationQueue = new ConcurrentQueue<BleJob>();
        }


        /// <summary>
        /// Finds both characteristics, subscribes to control notifications and sizes packets from
        /// the negotiated MTU. It returns true only when both characteristics were found. The MTU
        /// is requested only when the control characteristic exists.
        /// </summary>
        public async Task<bool> Setup(IDevice device)
        {
            controlCharacteristic = await service.GetCharacteristicAsync(controlGuid);
            dataCharacteristic = await service.GetCharacteristicAsync(dataGuid);

            if (controlCharacteristic != null)
            {
                // Removing the handler first keeps one subscription when Setup runs more than
                // once.
                controlCharacteristic.ValueUpdated -= ReadNotifyMessage;
                controlCharacteristic.ValueUpdated += ReadNotifyMessage;

                await controlCharacteristic.StartUpdatesAsync();

                // For example, if the device returns 247, packets become 244 bytes on Android and
                // stay 247 elsewhere.
                packetSize = await device.RequestMtuAsync(256);
                AdjustPacketSize();

            }

            return controlCharacteristic != null && dataCharacteristic != null;

        }

        /// <summary>
        /// Stops the worker loop, unsubscribes and releases both characteristics. StopUpdatesAsync
        /// is started without being awaited, and the result is true in every case.
        /// </summary>
        public bool Teardown()
        {
            bool success = true;
            StopBleThread();

            if (controlCharacteristic != null)
            {
                controlCharacteristic.ValueUpdated -= ReadNotifyMessage;
                controlCharacteristic?.StopUpdatesAsync();
            }

            controlCharacteristic = null;
            dataCharacteristic = null;

            return success;

        }

        /// <summary>
        /// Takes the 3-byte header off the packet size on Android only, and only when the size
        /// exceeds 3, so a size of 3 or less is left as it is.
        /// </summary>
        private void AdjustPacketSize()
        {
            if (Xamarin.Forms.Device.RuntimePlatform == "Android")
            {
                if (packetSize > PACKET_HEADER_SIZE)
                    packetSize -= PACKET_HEADER_SIZE;
            }
        }

        /// <summary>
        /// Each call makes a new Thread. Because HandleBleComms is async void, that thread ends at
        /// its first await and the loop goes on in thread-pool continuations.
        /// </summary>
        private void StartBleThread()
        {
            bleThread = new Thread(HandleBleComms);
            communicate = true;
            bleThread.Start();
        }

        /// <summary>
        /// Does not wait for the loop. The loop sees the change at its next check and exits.
        /// </summary>
        private void StopBleThread()
        {
            communicate = false;
            bleThread = null;
        }

        /// <summary>
        /// A DfuTransfer payload must be a zip archive. Every other job type is queued as given,
        /// including the null-payload FileTransfer jobs that only act as triggers.
        /// </summary>
        public void SendMessage(byte[] serializedMessage, BleAccessType jobType)
        {

            if (jobType == BleAccessType.DfuTransfer)
            {
                // The loop is started before the archive is read. Its 2 s delay covers the unzip,
                // and the select command sits in the queue until then.
                StartBleThread();
                // Set before anything is queued, so that the reply to the select command is judged
                // as the init progress check.
                State = DfuState.CheckInitProgress;

                //-- first separate the zip file into init and bin files
                //-- if we fail at any point to locate a file or separate the file then we 
                //-- bail out
                bool passed = true;

                using (var messageFile = new MemoryStream(serializedMessage))
                {
                    using (var archive = new ZipArchive(messageFile, ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // Entries match by a name containing the extension. If several entries
                            // match, the last one read is the one kept.
                            if (entry.Name.Contains(".bin"))
                            {
                                using (Stream stream = entry.Open())
                                {
                                    firmwareFile = new byte[entry.Length];
                                    // Only a read of zero bytes counts as a failure. Reads go on
                                    // until the entry is whole.
                                    if (MessageSerializer.ReadAll(stream, firmwareFile) <= 0)
                                    {
                                        passed = false;
                                    }
                                }
                            }
                            else if (entry.Name.Contains(".dat"))
                            {
                                using (Stream stream = entry.Open())
                                {
                                    initFile = new byte[entry.Length];
                                    if (MessageSerializer.ReadAll(stream, initFile) <= 0)
                                    {
                                        passed = false;
                                    }
                                }
                            }
                        }
                    }
                }

                //-- it all went well (both files found), continue with sending the firmware update
                if (passed == true && firmwareFile != null && initFile != null)
                {
                    // The device answers this with a 15-byte reply, which is checked in the
                    // CheckInitProgress branch.
                    byte[] selectInitCommand = new byte[] { SELECT_COMMAND, INIT_PACKET };
                    BleJob job = new BleJob
                    {
                        JobType = BleAccessType.Write,
                        Job = selectInitCommand
                    };

                    communicationQueue.Enqueue(job);
                }
                else
                {
                    // The loop already started here is stopped again by OnWriteFailed.
                    OnWriteFailed();
                }


            }
            else
            {
                BleJob job = new BleJob
                {
                    JobType = jobType,
                    Job = serializedMessage
                };

                communicationQueue.Enqueue(job);
            }


        }

        /// <summary>
        /// Runs on the BLE callback. It only queues the notification value as a Read job, so
        /// replies are handled in order on the worker loop, and exceptions are swallowed.
        /// </summary>
        void ReadNotifyMessage(object sender, CharacteristicUpdatedEventArgs args)
        {
            try
            {
                byte[] readMessage = args.Characteristic.Value;

                BleJob job = new BleJob
                {
                    JobType = BleAccessType.Read,
                    Job = readMessage
                };

                communicationQueue.Enqueue(job);

            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Worker loop. A job is peeked first and dequeued only after it is handled. A Write that
        /// throws, or a failed init transfer, ends the transfer, and OnWriteFailed empties the
        /// queue.
        /// </summary>
        private async void HandleBleComms()
        {
            // A transfer started again (a retry) runs a new loop; this one then ends at its next
            // pass.
            var worker = bleThread;
            // Nothing queued is handled during the first 2 s.
            await Task.Delay(2000);

            // Exits once Teardown or OnWriteFailed clears communicate, or once a later
            // StartBleThread has replaced bleThread.
            while (communicate == true && worker == bleThread)
            {
                if (communicationQueue.Count > 0)
                {

                    // The job stays at the head until it has been handled. A job that fails is
                    // never dequeued here; OnWriteFailed clears it with the rest of the queue.
                    communicationQueue.TryPeek(out BleJob nextJob);
                    if (nextJob.JobType == BleAccessType.Read)
                    {
                        if (characteristicAvailable == true)
                        {
                            characteristicAvailable = false;
                            // OnMessageReceived runs synchronously here and may queue the next
                            // command. That command goes to the tail, behind this Read job, which
                            // is dequeued right after.
                            OnMessageReceived((byte[])nextJob.Job);
                            communicationQueue.TryDequeue(out _);
                            characteristicAvailable = true;

                        }
                    }

                    else if (nextJob.JobType == BleAccessType.Write)
                    {
                        byte[] serializedMessage = (byte[])nextJob.Job;

                        if (characteristicAvailable == true)
                        {
                            try
                            {
                                characteristicAvailable = false;
                                // The job is removed only after the write completes. When the
                                // write throws, removal is left to OnWriteFailed.
                                await controlCharacteristic.WriteAsync(serializedMessage);
                                communicationQueue.TryDequeue(out _);
                                characteristicAvailable = true;

                            }
                            catch (Exception)
                            {
                                OnWriteFailed();

                            }


                        }

                    }

                    else if (nextJob.JobType == BleAccessType.FileTransfer)
                    {
                        // The job payload is ignored. State and FileTransferState decide what is
                        // sent.
                        if (characteristicAvailable == true)
                        {
                            characteristicAvailable = false;

                            // Writes the whole init part to the data characteristic, then asks the
                            // device for its CRC.
                            if (State == DfuState.SendInitFile)
                            {
                                bool success = await TransferInitFile();
                                if (success == false)
                                {
                                    OnWriteFailed();
                                }
                                else
                                {
                                    communicationQueue.TryDequeue(out _);
                                    characteristicAvailable = true;
                                    // State is changed before the CRC command is queued, so that
                                    // its reply is checked against initFileCrcInt.
                                    State = DfuState.CheckInitFile;

                                    byte[] calculateCrcCommand = { CALCULATE_CRC_COMMAND };
                                    SendMessage(calculateCrcCommand, BleAccessType.Write);

                                }



                            }
                            else if (State == DfuState.SendFirmwareFile)
                            {
                                // The create command has 6 bytes: opcode, object type, then a
                                // 4-byte object size. For example, a 10000-byte image with an
                                // object size of 4096 gives 3 objects of 4096, 4096 and 1808
                                // bytes.
                                if (FileTransferState == FirmwareTransferState.CreateDataObject)
                                {
                                    byte[] createDataObjectCommand = new byte[6];
                                    createDataObjectCommand[0] = CREATE_COMMAND;
                                    createDataObjectCommand[1] = DATA_PACKET;
                                    // The last object holds only the rest of the image.
                                    BitConverter.GetBytes(dataObjectsSent + 1 == dataObjectsToSend ? lastChunkSize : firmwareDataSize).CopyTo(createDataObjectCommand, 2);

                                    try
                                    {
                                        // Written directly rather than queued. The device's create
                                        // reply then moves FileTransferState to SendDataChunk in
                                        // OnMessageReceived.
                                        await controlCharacteristic.WriteAsync(createDataObjectCommand);
                                        communicationQueue.TryDequeue(out _);
                                        characteristicAvailable = true;
                                    }
                                    catch (Exception)
                                    {
                                        OnWriteFailed();
                                    }
                                }
                                else if (FileTransferState == FirmwareTransferState.SendDataChunk)
                                {
                                    // Writes one whole data object, then queues a CRC request
                                    // whose reply is judged in the VerifyDataChunk branch.
                                    bool transferred = await SendNextChunk();
                                    if (transferred == true)
                                    {
                                        FileTransferState = FirmwareTransferState.VerifyDataChunk;
                                        byte[] calculateCrcCommand = { CALCULATE_CRC_COMMAND };
                                        SendMessage(calculateCrcCommand, BleAccessType.Write);
                                    }
                                    else
                                    {
                                        OnWriteFailed();
                                    }

                                    // The CRC job went to the tail, so the head is still this
                                    // FileTransfer job. After a failure the queue is already empty
                                    // and nothing is removed.
                                    communicationQueue.TryDequeue(out _);
                                    characteristicAvailable = true;

                                }

                            }



                        }
                    }
                }
                else
                {
                    // Polls an empty queue every 10 ms.
                    await Task.Delay(10);

                }


            }


        }


        /// <summary>
        /// Computes the init CRC, then writes the init part in packetSize slices. For example, 300
        /// bytes with packets of 244 go as 244 and 56. An empty part writes nothing and succeeds,
        /// and any write that throws gives false.
        /// </summary>
        private async Task<bool> TransferInitFile()
        {
            bool transferred = true;
            int currentByteIndex = 0;
            initFileCrcInt = Crc32Algorithm.Compute(initFile);
            int fileLength = initFile.Length;

            try
            {
                while (currentByteIndex < fileLength)
                {
                    int chunkSize = 0;

                    if (currentByteIndex + packetSize > fileLength)
                    {
                        chunkSize = fileLength - currentByteIndex;
                    }
                    else
                    {
                        chunkSize = packetSize;
                    }

                    byte[] chunk = new byte[chunkSize];

                    Array.Copy(initFile, currentByteIndex, chunk, 0, chunkSize);

                    // Steps by a full packet even after a short last slice, which moves the index
                    // past fileLength and ends the loop.
                    currentByteIndex += packetSize;


                    await dataCharacteristic.WriteAsync(chunk);


                }
            }
            catch (Exception)
            {
                transferred = false;
            }

            return transferred;
        }

        /// <summary>
        /// Must run after firmwareDataSize holds the device's object size. For example, 10000 bytes
        /// in 4096-byte objects gives 10000 / 4096 + 1 = 3 objects, a last size of 1808 and a step
        /// of 80 / 3 ≈ 26.67.
        /// </summary>
        private void InitializeFirmwareTransfer()
        {

            firmwareFileCrcInt = Crc32Algorithm.Compute(firmwareFile);
            int fileLength = firmwareFile.Length;

            dataObjectsToSend = fileLength / firmwareDataSize + 1;
            lastChunkSize = fileLength % firmwareDataSize;
            chunkLength = firmwareDataSize;

            fileByteIndex = 0;
            dataObjectsSent = 0;

            // Each progress event sends this same step, not a running total.
            ProgressStep = 80.0 / dataObjectsToSend;
        }

        /// <summary>
        /// Writes the next data object from fileByteIndex in packetSize slices. For example, with
        /// one object already sent, bytes 4096 to 8191 are written. The counters move only after
        /// every slice is written, so a write that throws leaves them unchanged and gives false.
        /// </summary>
        private async Task<bool> SendNextChunk()
        {
            bool sent = true;

            try
            {
                if (dataObjectsSent < dataObjectsToSend)
                {
                    chunkLength = firmwareDataSize;

                    if (dataObjectsSent + 1 == dataObjectsToSend)
                    {
                        chunkLength = lastChunkSize;
                    }


                    int currentChunkByteIndex = 0;

                    while (currentChunkByteIndex < chunkLength)
                    {
                        int chunkSize = 0;

                        if (currentChunkByteIndex + packetSize > chunkLength)
                        {
                            chunkSize = chunkLength - currentChunkByteIndex;
                        }
                        else
                        {
                            chunkSize = packetSize;
                        }

                        byte[] chunk = new byte[chunkSize];

                        Array.Copy(firmwareFile, fileByteIndex + currentChunkByteIndex, chunk, 0, chunkSize);

                        currentChunkByteIndex += packetSize;


                        await dataCharacteristic.WriteAsync(chunk);


                    }

                    fileByteIndex += chunkLength;

                    dataObjectsSent++;
                }
            }
            catch (Exception)
            {
                sent = false;
            }


            // Checked even after a failed write, so DoneSending is set only when the count has
            // reached the total.
            if (dataObjectsSent == dataObjectsToSend)
            {
                DoneSending = true;
            }

            // With one object left, chunkLength is set to the size of that last object.
            if (dataObjectsSent + 1 == dataObjectsToSend)
            {
                chunkLength = lastChunkSize;
            }

            return sent;

        }

        /// <summary>
        /// Steps of a transfer in the order they run. Each step except SendInitFile and
        /// SendFirmwareFile waits for one reply in OnMessageReceived.
        /// </summary>
        private enum DfuState
        {
            CheckInitProgress,
            DisablePRN,
            PrepareInitFile,
            SendInitFile,
            CheckInitFile,
            ExecuteInitFile,
            CheckFirmwareProgress,
            SendFirmwareFile
        }

        /// <summary>
        /// Steps repeated for each data object of the firmware part.
        /// </summary>
        private enum FirmwareTransferState
        {
            CreateDataObject,
            SendDataChunk,
            VerifyDataChunk,
            FinalizeDataObject
        }

        /// <summary>
        /// Advances the transfer one step per reply. Each state accepts one reply form: exact
        /// length, RESPONSE_CODE, the opcode just sent and STATUS_OK. Anything else raises
        /// WriteFailed. Nothing happens while MessageReceived has no handler, so a caller must
        /// subscribe before starting.
        /// </summary>
        private void OnMessageReceived(byte[] message)
        {
            if (MessageReceived != null)
            {
                if (State == DfuState.CheckInitProgress)
                {
                    // Only the three header bytes are checked here. The CheckFirmwareProgress
                    // branch also reads bytes 3 to 6 of the same 15-byte reply form.
                    if(message.Length == 15 && message[0] == RESPONSE_CODE && message[1] == SELECT_COMMAND && message[2] == STATUS_OK)
                    {
                        State = DfuState.DisablePRN;



                        SendPrnDisable();
                    }
                    else
                    {
                        OnWriteFailed();
                    }
                }
                else if (State == DfuState.DisablePRN)
                {
                    if(message.Length == 3 && message[0] == RESPONSE_CODE && message[1] == PRN_COMMAND && message[2] == STATUS_OK)
                    {
                        State = DfuState.PrepareInitFile;
                        // With a null initFile the state still moves on, but no create command is
                        // queued.
                        if(initFile != null)
                        {
                            SendCreateInitPacket();
                        }
                    }
                    else
                    {
                        OnWriteFailed();
                    }
                }
                else if (State == DfuState.PrepareInitFile)
                {
                    if(message.Length == 3 && message[0] == RESPONSE_CODE && message[1] == CREATE_COMMAND && message[2] == STATUS_OK)
                    {
                        State = DfuState.SendInitFile;
                        // The null-payload FileTransfer job makes the worker loop write the init
                        // part.
                        SendMessage(null, BleAccessType.FileTransfer);


                    }
                    else
                    {
                        OnWriteFailed();
                    }
                }
                else if (State == DfuState.CheckInitFile)
                {

                    // Bytes 7 to 10 of the 11-byte reply are read as the device's CRC. Bytes 3 to
                    // 6 are not used here.
                    if(message.Length == 11 && message[0] == RESPONSE_CODE && message[1] == CALCULATE_CRC_COMMAND && message[2] == STATUS_OK)
                    {
                        byte[] calculatedCrcBytes = new byte[4];
                        Array.Copy(message, 7, calculatedCrcBytes, 0, 4);
                        uint calculatedCrc = BitConverter.ToUInt32(calculatedCrcBytes, 0);

                        if(calculatedCrc == initFileCrcInt)
                        {
                            State = DfuState.ExecuteInitFile;
                            // State is changed first, so the execute reply is matched in the
                            // ExecuteInitFile branch.
                            SendExecuteCommand();
                        }
                        else
                        {
                            OnWriteFailed();
                        }

                    }
                    else
                    {
                        OnWriteFailed();
                    }
                }
                else if (State == DfuState.ExecuteInitFile)
                {
                    if(message.Length == 3 && message[0] == RESPONSE_CODE && message[1] == EXECUTE_COMMAND && message[2] == STATUS_OK)
                    {
                        State = DfuState.CheckFirmwareProgress;
                        // The reply to this select names the largest data object the device
                        // accepts.
                        SendSelectDataCommand();
                    }
                    else
                    {
                        OnWriteFailed();
                    }
                }
                else if(State == DfuState.CheckFirmwareProgress)
                {
                    if (message.Length == 15 && message[0] == RESPONSE_CODE && message[1] == SELECT_COMMAND && message[2] == STATUS_OK)
                    {
                        State = DfuState.SendFirmwareFile;
                        FileTransferState = FirmwareTransferState.CreateDataObject;

                        byte[] maxSizeBytes = new byte[4];
                        Array.Copy(message, 3, maxSizeBytes, 0, 4);

                        // Read from bytes 3 to 6 of the reply. All object and progress counts
                        // depend on this value.
                        firmwareDataSize = BitConverter.ToInt32(maxSizeBytes, 0);
                        InitializeFirmwareTransfer();

                        var progressArgs = new RawMessageEventArgs();
                        progressArgs.Message = new byte[8];
                        BitConverter.GetBytes(5.0).CopyTo(progressArgs.Message, 0);
                        MessageReceived(this, progressArgs);

                        // Queues the trigger that makes the worker loop send the first create
                        // command.
                        SendMessage(null, BleAccessType.FileTransfer);

                    }
                    else
                    {
                        OnWriteFailed();
                    }
                }
                else if(State == DfuState.SendFirmwareFile)
                {
                    if(FileTransferState == FirmwareTransferState.CreateDataObject)
                    {
                        if(message.Length == 3 && message[0] == RESPONSE_CODE && message[1] == CREATE_COMMAND && message[2] == STATUS_OK)
                        {
                            FileTransferState = FirmwareTransferState.SendDataChunk;
                            SendMessage(null, BleAccessType.FileTransfer);
                        }
                        else
                        {
                            OnWriteFailed();
                        }
                    }
                    else if(FileTransferState == FirmwareTransferState.VerifyDataChunk)
                    {
                        if (message.Length == 11 && message[0] == RESPONSE_CODE && message[1] == CALCULATE_CRC_COMMAND && message[2] == STATUS_OK)
                        {
                            // FinalizeDataObject is set before the execute command is queued, so
                            // its reply is matched in the FinalizeDataObject branch.
                            FileTransferState = FirmwareTransferState.FinalizeDataObject;
                             
                            bool match = true;

                            // The reported CRC is compared only after the last object, and then
                            // against the CRC of the whole image. For earlier objects any OK reply
                            // passes.
                            if(DoneSending == true)
                            {
                                byte[] calculatedCrcBytes = new byte[4];
                                Array.Copy(message, 7, calculatedCrcBytes, 0, 4);
                                uint calculatedCrc = BitConverter.ToUInt32(calculatedCrcBytes, 0);

                                if (calculatedCrc == firmwareFileCrcInt)
                                {
                                    match = true;
                                }
                                else
                                {
                                    match = false;
                                }

                            }

                                
                            if(match == true)
                            {
                                // Each data object is executed before the next one is created.
                                SendExecuteCommand();
                            }
                            else
                            {
                                OnWriteFailed();
                            }

                        }
                        else
                        {
                            OnWriteFailed();
                        }
                    }
                    else if(FileTransferState == FirmwareTransferState.FinalizeDataObject)
                    {
                        if(message.Length == 3 && message[0] == RESPONSE_CODE && message[1] == EXECUTE_COMMAND && message[2] == STATUS_OK)
                        {
                            // With objects left, the loop starts the next object and sends one
                            // progress step.
                            if(DoneSending == false)
                            {
                                FileTransferState = FirmwareTransferState.CreateDataObject;
                                var progressArgs = new RawMessageEventArgs();
                                progressArgs.Message = new byte[8];
                                BitConverter.GetBytes(ProgressStep).CopyTo(progressArgs.Message, 0);
                                MessageReceived(this, progressArgs);
                                SendMessage(null, BleAccessType.FileTransfer);
                            }
                            else
                            {
                                if(MessageReceived != null)
                                {
                                    // Completion is signalled with null arguments. Teardown then
                                    // stops the loop and releases the characteristics.
                                    MessageReceived(this, null);
                                    Teardown();
                                    
                                }



                            }


                        }
                        else
                        {
                            OnWriteFailed();
                        }
                    }
                    

                }
 

            }
        }

        /// <summary>
        /// Also used for bad replies, not only for failed writes.
        /// </summary>
        private void OnWriteFailed()
        {
            StopBleThread();
            // The failed job and the replies still queued belong to the failed transfer, so a
            // retry starts from an empty queue.
            while (communicationQueue.TryDequeue(out _)) { }
            characteristicAvailable = true;

            if (WriteFailed != null)
            {
                WriteFailed(this, null);
            }
            
        }

        /// <summary>
        /// Queued as a Write job. The 3-byte reply is checked in the DisablePRN branch.
        /// </summary>
        private void SendPrnDisable()
        {
            byte[] setPrnCommand = new byte[2];
            setPrnCommand[0] = PRN_COMMAND;
            setPrnCommand[1] = 0x0000;  //-- disable package receipt notification  

            BleJob job = new BleJob
            {
                JobType = BleAccessType.Write,
                Job = setPrnCommand
            };

            communicationQueue.Enqueue(job);
        }

        /// <summary>
        /// Sends opcode, object type and the init part's length as 4 BitConverter bytes. The reply
        /// moves State to SendInitFile.
        /// </summary>
        private void SendCreateInitPacket()
        {
            byte[] createInitPacket = new byte[6];
            createInitPacket[0] = CREATE_COMMAND;
            createInitPacket[1] = INIT_PACKET;
            BitConverter.GetBytes(initFile.Length).CopyTo(createInitPacket, 2);

            BleJob job = new BleJob
            {
                JobType = BleAccessType.Write,
                Job = createInitPacket
            };

            communicationQueue.Enqueue(job);

        }

        /// <summary>
        /// The same single-byte command serves for the init part and for every data object. State
        /// and FileTransferState decide how its reply is read.
        /// </summary>
        private void SendExecuteCommand()
        {
            byte[] executeCommand = { EXECUTE_COMMAND };
            SendMessage(executeCommand, BleAccessType.Write);
        }

        /// <summary>
        /// Its 15-byte reply is handled in the CheckFirmwareProgress branch.
        /// </summary>
        private void SendSelectDataCommand()
        {
            byte[] selectDataCommand = { SELECT_COMMAND, DATA_PACKET };

            BleJob job = new BleJob
            {
                JobType = BleAccessType.Write,
                Job = selectDataCommand
            };

            communicationQueue.Enqueue(job);
        }

    }

    /// <summary>
    /// Static helpers for a packetised file transfer and file check messages. They hold no state of
    /// their own.
    /// </summary>
    public static class FileTransferUtil
    {
        /// <summary>
        /// Splits a file into 134 byte packets: message type, file type, a 4 byte sequence number,
        /// and 128 payload bytes, with the last packet padded using SUB. A header packet with the
        /// packet count goes first, and timeoutInSeconds is added when it is given. For example, 300 bytes
        /// gives 3 data packets and a header of count 3. Empty data gives only the header, with a
        /// count of 0.
        /// </summary>
        public static List<byte[]> GenerateFileTransferPackets(byte[] fileData, byte fileType, byte messageType, uint? timeoutInSeconds = null)
        {
            List<byte[]> fileSet = new List<byte[]>();

            int toTransfer = fileData.Length;
            int fileTransferIndex = 0;
            int chunkIndex = 0;

            while (fileTransferIndex < toTransfer)
            {
                //-- 128 for file transfer
                //-- 6 for message header = 134

                int MAX_PAYLOAD = 128;
                int MAX_PACKET_SIZE = MAX_PAYLOAD + 6;

                byte[] chunk = new byte[MAX_PACKET_SIZE];
                chunk[0] = messageType;
                chunk[1] = fileType;

                // The sequence number is the int chunkIndex, written as 4 BitConverter bytes. The
                // first data packet is number 0.
                BitConverter.GetBytes(chunkIndex).CopyTo(chunk, 2); //--  sequence

                int chunkLength;

                // Only the last packet can be short. For example, with 300 bytes the third packet
                // carries 44 payload bytes and is padded with SUB from byte 50 to byte 133.
                if ((fileTransferIndex + MAX_PAYLOAD) > toTransfer)
                {
                    chunkLength = toTransfer - fileTransferIndex;
                    // Pad the data if chunk is shorter than full chunk size
                    for (int i = chunkLength + 6; i < MAX_PACKET_SIZE; i++)
                    {
                        chunk[i] = SUB;
                    }
                }
                else
                {
                    chunkLength = MAX_PAYLOAD;
                }


                Array.Copy(fileData, fileTransferIndex, chunk, 6, chunkLength);

                fileSet.Add(chunk);

                chunkIndex++;
                // Advances by a full payload even after the short last packet, which ends the
                // loop.
                fileTransferIndex += MAX_PAYLOAD;
            }

            //-- the first packet is always size, this goes at the top of the list
            byte[] firstMessage = new byte[timeoutInSeconds == null ? 6 : 10];
            firstMessage[0] = messageType;
            firstMessage[1] = fileType;

            BitConverter.GetBytes(fileSet.Count).CopyTo(firstMessage, 2);

            if (timeoutInSeconds != null)
            {
                BitConverter.GetBytes((uint)timeoutInSeconds).CopyTo(firstMessage, 6);
            }

            fileSet.Insert(0, firstMessage);

            return fileSet;
        }



        /// <summary>
        /// Check if file transfer has been initiated, also handle acknowlege message checks
        /// </summary>
        /// <param name="incoming">Incoming message</param>
        /// <param name="lastSent">Last sent message, expecting that to come back as an ACK</param>
        /// <returns>Start of packet - file transfer initiation</returns>
        public static bool CheckStart(byte[] incoming, byte[] lastSent, int amount = 6)
        {
            // Returns false when either array is shorter than amount, and true when amount is 0.
            if (incoming.Length < amount || lastSent.Length < amount)
            {
                return false;
            }

            for (int i = 0; i < amount; i++)
            {
                if (incoming[i] != lastSent[i])
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Reads file type from byte 1, configuration from bytes 2 and 3, version from bytes 4 and
        /// 5, the CRC from bytes 6 and 7, and status from byte 8. Byte 0 is not checked, and fewer
        /// than 9 bytes give null.
        /// </summary>
        public static IxlaRo.MessagingStack.MessageData.FileCheck DecodeFileCheck(byte[] message)
        {
            if (message.Length < 9)
                return null;

            var fileType = (IxlaRo.MessagingStack.MessageData.FileCheck.IBridgeFileTypes)message[1];
            short configuration = BitConverter.ToInt16(message, 2);
            short version = BitConverter.ToInt16(message, 4);
            ushort crc = BitConverter.ToUInt16(message, 6);
            byte status = message[8];

            return new IxlaRo.MessagingStack.MessageData.FileCheck
            {
                FileType = fileType,
                Configuration = configuration,
                Version = version,
                CRC = crc,
                Status = status
            };
        }

        /// <summary>
        /// Writes the message type, file type, configuration and version into 8 bytes. CRC and
        /// Status are not written, so bytes 6 and 7 stay zero.
        /// </summary>
        public static byte[] EncodeFileCheck(IxlaRo.MessagingStack.MessageData.FileCheck fileCheck)
        {
            byte[] buffer = new byte[8];

            buffer[0] = (byte)IxlaRo.MessagingStack.MessagingEnums.MessageTypes.FileCheck;
            buffer[1] = (byte)fileCheck.FileType;

            BitConverter.GetBytes(fileCheck.Configuration).CopyTo(buffer, 2);
            BitConverter.GetBytes(fileCheck.Version).CopyTo(buffer, 4);

            return buffer;
        }

        public static readonly int TimeoutTime = 5000; 

        /// <summary>
        /// NAK response for file transfer
        /// </summary>
        public static readonly byte NAK = 0x15;

        /// <summary>
        /// SOH for file transfer
        /// </summary>
        public static readonly byte SOH = 0x01;

        /// <summary>
        /// EOT for file transfer
        /// </summary>
        public static readonly byte EOT = 0x04;
        /// <summary>
        /// ACK response for file transfer
        /// </summary>
        public static readonly byte ACK = 0x06;
        /// <summary>
        /// CAN for file transfer
        /// </summary>
        public static readonly byte CAN = 0x18;
        /// <summary>
        /// SUB for file transfer
        /// </summary>
        public static readonly byte SUB = 0x1a;


    }

}
