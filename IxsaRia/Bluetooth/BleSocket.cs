/*
 * Runs one BLE GATT service as a message channel: reads, writes and file transfer starts are
 * queued as jobs and taken one at a time by a worker loop started in Setup. The device announces
 * each incoming message with a 4-byte length notification on the write characteristic. The handler
 * queues a read, and the worker then pulls that many bytes from the read characteristic and raises
 * MessageReceived. A file transfer begins from a queued FolderStructure job: a planner supplies
 * check packets and then file packets. Each device reply (FileCheck or BtomFile) is consumed here
 * to queue the next packet, restart a per-reply timeout and emit progress frames. Jobs queued
 * before Setup wait until the worker starts, and Teardown stops the loop and the notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

using IxsaTec.Helpers;
using IxsaTec.CustomExceptions;

using IxlaRo.MessagingStack.EventArgClasses;

using SolreDor;

namespace IxsaRia.Bluetooth
{
    public class BleSocket
    {
        /// <summary>
        /// Number of acknowledged file packets between progress frames; in the file phase
        /// ProgressStep is scaled by it, so one step covers this many packets.
        /// </summary>
        private readonly int PACKETS_TO_SEND_BETWEEN_STATUS_UPDATES = 50;
        private IService service;
        private ICharacteristic readCharacteristic;
        private ICharacteristic writeCharacteristic;
        private readonly Guid readGuid;
        private readonly Guid writeGuid;
        /// <summary>
        /// Cleared while the worker awaits a read or write and set again afterwards; a Read or
        /// Write job found while it is clear stays at the head of the queue for a later pass.
        /// </summary>
        private bool characteristicAvailable = true;
        /// <summary>
        /// Bytes a read returned past the end of the current message; the next ReadEntireMessage
        /// uses them before reading the characteristic again, treating them as the start of the
        /// next message, prefix included.
        /// </summary>
        private List<byte> savedBytesFromPreviousRead = new List<byte>();

        /// <summary>
        /// Single ordering point for characteristic access: filled by SendMessage, the notification
        /// handler and the file transfer handlers, and dequeued only by the worker once a job is
        /// handled.
        /// </summary>
        private ConcurrentQueue<BleJob> communicationQueue;
        /// <summary>
        /// True from a successful StartFileTransfer until ClearFileTransfer; keeps a second
        /// transfer from starting and shortens the worker's idle wait to 1 ms so each next packet
        /// goes out quickly.
        /// </summary>
        private bool InFileTransferMode = false;

        /// <summary>
        /// Which packet lists FileList holds; it is set in several places but read only inside
        /// StartFileTransfer to pick the progress formula.
        /// </summary>
        private TransferMode FileTransferMode = TransferMode.NONE;
        /// <summary>
        /// Progress amount sent per update: in the file phase it covers
        /// PACKETS_TO_SEND_BETWEEN_STATUS_UPDATES packets, in the check phase one check reply.
        /// </summary>
        private double ProgressStep;
        private int packetsSentSinceLastStatus = 0;
        private bool communicate = false;
        /// <summary>
        /// Each worker loop compares itself with this field to tell whether it is still the current
        /// one.
        /// </summary>
        private System.Threading.Thread bleThread;

        private enum TransferMode
        {
            NONE,
            CHECKS,
            FILES
        }

        //Used for file transfers
        private CustomTimer FileTransferTimer;
        /// <summary>
        /// Created per transfer by StartFileTransfer and nulled by ClearFileTransfer; reply
        /// handling checks it and FileList before use.
        /// </summary>
        private SystemUpdatePlanner FileTransferPlanner;
        /// <summary>
        /// Packet lists for the current phase, walked by FileListIndex (which list) and
        /// FileListPacketIndex (which packet); null with both indices at -1 once a transfer is
        /// cleared.
        /// </summary>
        public List<byte[]>[] FileList { get; private set; }
        public int FileListIndex { get; private set; }
        public int FileListPacketIndex { get; private set; }

        /// <summary>
        /// Raised for every device message that is not a file transfer reply, and also for the
        /// locally built progress frames.
        /// </summary>
        public event EventHandler<RawMessageEventArgs> MessageReceived;
        public event EventHandler<BluetoothWriteErrorEventArgs> WriteFailed;
        /// <summary>
        /// Raised with a reason when the planner cannot be set up, when a reply is invalid, or when
        /// the reply timeout runs out.
        /// </summary>
        public event EventHandler<CustomMessageException> FileTransferFailed;

        /// <summary>
        /// Only stores its arguments; no characteristic is looked up and no worker runs until
        /// Setup.
        /// </summary>
        public BleSocket(IService service, Guid readGuid, Guid writeGuid)
        {
            this.service = service;
            this.readGuid = readGuid;
            this.writeGuid = writeGuid;
            this.communicationQueue = new ConcurrentQueue<BleJob>();
        }

        /// <summary>
        /// Notifications are taken from the write characteristic; the read characteristic is only
        /// polled by ReadEntireMessage. The worker starts whenever the write characteristic exists,
        /// even if the read one is missing and the result is false.
        /// </summary>
        public async Task<bool> Setup()
        {
            bool setupOk = false;

            this.writeCharacteristic = await service.GetCharacteristicAsync(writeGuid);
            readCharacteristic = await service.GetCharacteristicAsync(readGuid);

            if (writeCharacteristic != null)
            {
                bleThread = new System.Threading.Thread(HandleBleComms);
                communicate = true;
                bleThread.Start();

                // Removing first keeps a repeated Setup on the same characteristic from attaching
                // the handler twice and queuing each length twice.
                writeCharacteristic.ValueUpdated -= ReadNotifyMessage;
                writeCharacteristic.ValueUpdated += ReadNotifyMessage;
                await writeCharacteristic.StartUpdatesAsync();
            }

            if (writeCharacteristic != null && readCharacteristic != null)
            {
                setupOk = true;
            }

            return setupOk;
        }

        /// <summary>
        /// Stopping updates is not awaited, so this returns before the stops finish, and it always
        /// returns true. The worker leaves its loop at its next check of communicate, after any job
        /// it is awaiting completes.
        /// </summary>
        public bool Teardown()
        {
            bool success = true;

            communicate = false;

            if (writeCharacteristic != null)
            {
                writeCharacteristic.ValueUpdated -= ReadNotifyMessage;
                writeCharacteristic?.StopUpdatesAsync();
            }
            readCharacteristic?.StopUpdatesAsync();

            writeCharacteristic = null;
            readCharacteristic = null;

            return success;
        }

        /// <summary>
        /// The worker casts Write and FileTransfer payloads to byte[] and Read payloads to int, so
        /// the job type must match this byte array payload; Read jobs come from ReadNotifyMessage.
        /// </summary>
        public void SendMessage(byte[] serializedMessage, BleAccessType jobType)
        {
            BleJob bleJob = new BleJob
            {
                JobType = jobType,
                Job = serializedMessage
            };

            communicationQueue.Enqueue(bleJob);
        }

        /// <summary>
        /// Only a notification of exactly 4 bytes is taken as a length announcement, read by
        /// BitConverter in the platform's byte order. Other sizes are logged and dropped, and any
        /// exception is logged rather than passed back to the BLE stack.
        /// </summary>
        private void ReadNotifyMessage(Object sender, CharacteristicUpdatedEventArgs args)
        {
            try
            {
                List<byte> valuesList = new List<byte>(args.Characteristic.Value);

                if (valuesList.Count == 4)
                {
                    byte[] lengthBytes = valuesList.GetRange(0, 4).ToArray();
                    BleJob readJob = new BleJob
                    {
                        JobType = BleAccessType.Read,
                        Job = BitConverter.ToInt32(lengthBytes, 0)
                    };

                    communicationQueue.Enqueue(readJob);
                }
                else
                {
                    Logging.Logger.Log(String.Format("Reached notify message method with {0} bytes", valuesList.Count));
                }
            }
            catch (Exception swallowed)
            {
                Logging.Logger.Log(swallowed);
            }
        }

        /// <summary>
        /// Collects messageLength payload bytes, dropping the 4-byte prefix from the front of the
        /// stream and carrying any overshoot to the next call. Example with messageLength 10: an
        /// 8-byte first chunk loses 4 to the prefix and adds 4; an 8-byte second chunk would make
        /// 12, so 6 are taken and 2 saved. A length of zero or less reads nothing and passes on an
        /// empty message, which OnMessageReceived logs and drops.
        /// </summary>
        private async Task<bool> ReadEntireMessage(int messageLength)
        {
            bool readFinished = false;
            bool badRead = false;
            List<byte> serializedMessage = new List<byte>();
            int prefixLeft = 4;

            try
            {
                while (serializedMessage.Count < messageLength)
                {
                    // When reading is not allowed the loop waits 1 ms and tries again; it has no
                    // retry limit of its own.
                    if (readCharacteristic.CanRead)
                    {
                        byte[] valuesRead = null;

                        if (savedBytesFromPreviousRead.Count > 0)
                        {
                            valuesRead = savedBytesFromPreviousRead.ToArray();
                            savedBytesFromPreviousRead.Clear();
                        }
                        else
                        {
                            valuesRead = (await readCharacteristic.ReadAsync()).Item1;
                        }

                        List<byte> valuesList = new List<byte>(valuesRead);

                        //First read is the message length
                        if (prefixLeft > 0)
                        {
                            // The prefix may come split over chunks (a short chunk or leftover),
                            // so only the part of it still unread is dropped.
                            int prefixBytes = Math.Min(prefixLeft, valuesList.Count);
                            valuesList.RemoveRange(0, prefixBytes);
                            prefixLeft -= prefixBytes;
                        }

                        // Bytes past messageLength belong to the next message, so they are split
                        // off and kept for the next call.
                        if (serializedMessage.Count + valuesList.Count > messageLength)
                        {
                            int numForCurrentMessage = messageLength - serializedMessage.Count;
                            List<byte> valuesForCurrentMessage = valuesList.GetRange(0, numForCurrentMessage);
                            List<byte> valuesForNextMessage = valuesList.GetRange(numForCurrentMessage,
                                                                                  valuesList.Count - numForCurrentMessage);

                            serializedMessage.AddRange(valuesForCurrentMessage);
                            savedBytesFromPreviousRead.AddRange(valuesForNextMessage);
                        }
                        else
                        {
                            serializedMessage.AddRange(valuesList);
                        }
                    }
                    else
                    {
                        await Task.Delay(1);
                    }
                }
            }
            catch (Exception exceptionDetails)
            {
                Logging.Logger.Log("Caught an exception trying to read data from the characteristic.  Details below:");
                Logging.Logger.Log(string.Format("{0}", exceptionDetails));
                badRead = true;
            }
            finally
            {
                // Delivery happens only when no exception was caught, so a partly read message is
                // dropped and false is returned.
                if (!badRead)
                {
                    OnMessageReceived(serializedMessage.ToArray());
                    readFinished = true;
                }
            }

            return readFinished;
        }

        /// <summary>
        /// Being async void, it runs on the thread from Setup only until the first await that does
        /// not finish at once; later passes continue wherever the awaited tasks resume. A job is
        /// peeked, handled and only then dequeued, so nothing behind it starts meanwhile.
        /// </summary>
        private async void HandleBleComms()
        {
            BleJob currentlyProcessingJob = null;
            // A later Setup starts a new loop; this one then ends at its next pass.
            var worker = bleThread;

            while(communicate && worker == bleThread)
            {
                if (communicationQueue.Count > 0)
                {
                    BleJob jobToProcess = null;

                    // Comparing against the job last started keeps a failed job from being retried
                    // forever. A failed write is dropped and the characteristic freed, so the
                    // jobs after it still go out.
                    if (communicationQueue.TryPeek(out jobToProcess) && jobToProcess != currentlyProcessingJob)
                    {
                        if(jobToProcess.JobType == BleAccessType.Read) 
                        {
                            if(characteristicAvailable)
                            {
                                currentlyProcessingJob = jobToProcess;
                                characteristicAvailable = false;
                                // Read jobs carry the announced length as a boxed int from
                                // ReadNotifyMessage.
                                int expectedDataLength = (int)jobToProcess.Job;
                                await ReadEntireMessage(expectedDataLength);
                                // Dequeued whether or not the read succeeded, so a bad read does
                                // not hold up the queue.
                                communicationQueue.TryDequeue(out _);
                                characteristicAvailable = true;
                            }

                        }
                        else if (jobToProcess.JobType == BleAccessType.Write)
                        {
                            byte[] messageToWrite = (byte[])jobToProcess.Job;
                            if (characteristicAvailable)
                            {
                                currentlyProcessingJob = jobToProcess;

                                try
                                {
                                    characteristicAvailable = false;
                                    await writeCharacteristic.WriteAsync(messageToWrite);
                                    communicationQueue.TryDequeue(out _);
                                    characteristicAvailable = true;
                                }
                                catch (Exception exception)
                                {
                                    Logging.Logger.Log(exception);
                                    communicationQueue.TryDequeue(out _);
                                    characteristicAvailable = true;
                                    OnWriteFailed(exception);
                                }
                            }
                        }
                        else if(jobToProcess.JobType == BleAccessType.FileTransfer)
                        {
                            byte[] fileTransferData = (byte[])jobToProcess.Job;

                            // A transfer starts only when none is running and the payload has the
                            // FolderStructure type byte plus the 4 bytes that StartFileTransfer
                            // reads as an Int32 at offset 1.
                            if (InFileTransferMode == false && fileTransferData.Length >= 5 && fileTransferData[0] == (byte)IxlaRo.MessagingStack.MessagingEnums.MessageTypes.FolderStructure)
                            {
                                currentlyProcessingJob = jobToProcess;
                                await StartFileTransfer(fileTransferData);
                                // Dequeued after StartFileTransfer returns, whether it succeeded
                                // or not; on success its first packet is already queued behind
                                // this job.
                                communicationQueue.TryDequeue(out _);
                            }
                        }
                    }

                }
                else
                {
                    await Task.Delay(InFileTransferMode ? 1 : 100);
                }
            }
        }

        /// <summary>
        /// Prepares the planner, then begins with the check phase, or goes straight to file packets
        /// when there are no checks. A false Setup result or a CustomMessageException raises
        /// FileTransferFailed and leaves the transfer state untouched. After the first packet, the
        /// transfer moves forward only through device replies handled in OnMessageReceived.
        /// </summary>
        private async Task StartFileTransfer(byte[] fileData)
        {
            CommunicationCenter cc = CommunicationCenter.GetInstance();
            // Both version parts must be at least 1: 1.1 or 2.3 qualify, 2.0 does not.
            bool supports_system_trigger = cc.CoachMajorMPV >= 1 && cc.CoachMinorMPV >= 1;

            int file_id = BitConverter.ToInt32(fileData, 1);
            FileTransferPlanner = new SystemUpdatePlanner();

            var file_transfer_failed = false;
            try
            {
                file_transfer_failed = !await FileTransferPlanner.Setup(supports_system_trigger, file_id);

                if (file_transfer_failed)
                {
                    this.FileTransferFailed?.Invoke(this, new CustomMessageException
                                               {
                        MessageTitle = "System Update Failure",
                        CustomMessage = "The upgrading of the coach's system failed due to an error with the update package."
                    });
                }
            }
            catch (CustomMessageException cme)
            {
                file_transfer_failed = true;
                this.FileTransferFailed?.Invoke(this, cme);
            }

            if (!file_transfer_failed)
            {
                InFileTransferMode = true;
                FileTransferMode = TransferMode.CHECKS;
                FileList = FileTransferPlanner.GetFileChecks();
                if (FileList.Length == 0)
                {
                    FileList = FileTransferPlanner.GetFileTransferMessages();
                    FileTransferMode = TransferMode.FILES;
                }
                FileListIndex = 0;
                FileListPacketIndex = 0;
                ResetFileTransferTimer();

                // Only the first packet is queued here; each later one is queued by a reply
                // handler after the device answers the previous one.
                communicationQueue.Enqueue(new BleJob
                {
                    Job = FileList[FileListIndex][FileListPacketIndex],
                    JobType = BleAccessType.Write
                });

                // The progress amounts add to 100: 5 at start plus 95 over the files when there
                // are no checks, or 5 plus 3 over the checks plus 92 over the files. Example:
                // 1,000 file packets give 95 / 1000 * 50 = 4.75 per update. Only the first two
                // packet lists are counted here.
                if (FileTransferMode == TransferMode.FILES)
                {
                    ProgressStep = 95.0 / (FileList[0].Count + FileList[1].Count) * PACKETS_TO_SEND_BETWEEN_STATUS_UPDATES;
                }
                else
                {
                    // 3 percent spread over the check lists, sent as one step per check reply.
                    ProgressStep = 3.0 / FileList.Length;
                }
                packetsSentSinceLastStatus = 0;
                SendProgressUpdate(5);
            }
        }

        private void CancelFileTransferTimer()
        {
            if (FileTransferTimer != null)
            {
                FileTransferTimer.Cancel();
                FileTransferTimer = null;
            }
        }

        /// <summary>
        /// Runs when no reply restarted the timer in time; the transfer is failed and cleared.
        /// </summary>
        private void FileTransferTimerElapsed()
        {
            ClearFileTransfer(false, "Failed with error timeout exceeded");
        }

        /// <summary>
        /// Creates and starts the timer on first use, then restarts it on each call, so the timeout
        /// applies to each wait for a reply rather than to the whole transfer.
        /// </summary>
        private void ResetFileTransferTimer()
        {
            if (FileTransferTimer == null)
            {
                FileTransferTimer = new CustomTimer(FileTransferUtil.TimeoutTime, FileTransferTimerElapsed);
                FileTransferTimer.Start();
            }
            FileTransferTimer.Restart();
        }

        /// <summary>
        /// Nothing is dispatched, not even file transfer replies, unless MessageReceived has a
        /// subscriber. FileCheck and BtomFile replies are consumed by the transfer logic and not
        /// forwarded; one arriving after ClearFileTransfer finds FileList null and is logged and
        /// dropped.
        /// </summary>
        private void OnMessageReceived(byte[] message)
        {
            if (message == null || message.Length == 0)
            {
                Logging.Logger.Log("Received an empty message");
                return;
            }

            if (MessageReceived != null)
            {
                if(message[0] == (byte)IxlaRo.MessagingStack.MessagingEnums.MessageTypes.BtomFile)
                {
                    if (FileList == null || FileTransferPlanner == null)
                    {
                        Logging.Logger.Log("Received a file transfer message with no file transfer in progress");
                        return;
                    }
                    HandleBTOMFileMessage(message);
                    return;
                }
                else if(message[0] == (byte)IxlaRo.MessagingStack.MessagingEnums.MessageTypes.FileCheck)
                {
                    if (FileList == null || FileTransferPlanner == null)
                    {
                        Logging.Logger.Log("Received a file check message with no file transfer in progress");
                        return;
                    }
                    HandleFileCheckMessage(message);
                    return;
                }

                RawMessageEventArgs handleMessage = new RawMessageEventArgs
                {
                    Message = message
                };
                MessageReceived(this, handleMessage);
            }
        }

        /// <summary>
        /// A valid reply is 7 bytes, has ACK or NAK in byte 6, and passes CheckStart against the
        /// packet just sent; NAK is accepted like ACK and advances. The reply moves on to the next
        /// packet or the next list, or, after the last packet of the last list, ends the transfer
        /// as a success.
        /// </summary>
        private void HandleBTOMFileMessage(byte[] message)
        {
            bool length_equal = message.Length == 7;
            bool ackNak = length_equal && ((message[6] == FileTransferUtil.ACK) || (message[6] == FileTransferUtil.NAK));
            bool start_bytes = length_equal && FileTransferUtil.CheckStart(message, FileList[FileListIndex][FileListPacketIndex],
                                                          6);

            if (length_equal && ackNak && start_bytes)
            {
                if (FileListPacketIndex == FileList[FileListIndex].Count - 1)
                {
                    if(FileListIndex == FileList.Length - 1)
                    {
                        ClearFileTransfer(true);
                    }
                    else
                    {
                        FileListIndex++;
                        FileListPacketIndex = 0;
                        ResetFileTransferTimer();

                        communicationQueue.Enqueue(new BleJob
                        {
                            Job = FileList[FileListIndex][FileListPacketIndex],
                            JobType = BleAccessType.Write
                        });
                    }
                }
                else
                {
                    // Counts only packets acknowledged inside a list; the last packet of each list
                    // takes the other branch and is not counted.
                    packetsSentSinceLastStatus++;
                    if (packetsSentSinceLastStatus == PACKETS_TO_SEND_BETWEEN_STATUS_UPDATES)
                    {
                        SendProgressUpdate(this.ProgressStep);
                        packetsSentSinceLastStatus = 0;
                    }
                    ResetFileTransferTimer();

                    // The index is advanced before use, so the queued packet is the one after the
                    // packet just acknowledged.
                    communicationQueue.Enqueue(new BleJob
                    {
                        Job = FileList[FileListIndex][++FileListPacketIndex],
                        JobType = BleAccessType.Write
                    });
                }
            }
            else
            {
                // The first failed check picks the reason; a bad code is shown in hex, so byte
                // 0x15 gives "Failed with error code 15.".
                string errorMessage = "";
                if (!length_equal)
                {
                    errorMessage = "Failed with error invalid response";
                }
                else if (!ackNak)
                {
                    errorMessage = string.Format("Failed with error code {0:X}.", message[6]);
                }
                else if (!start_bytes)
                {
                    errorMessage = "Failed with error invalid order";
                }

                ClearFileTransfer(false, errorMessage);
            }
        }

        /// <summary>
        /// The planner records each check reply, which this method does not inspect, and then the
        /// next check packet is queued. After the last check, the planner's file packets replace
        /// FileList and the file phase starts.
        /// </summary>
        private void HandleFileCheckMessage(byte[] message)
        {
            FileTransferPlanner.ProcessFileCheck(message);

            // Read before ProgressStep may be recomputed below, so the last check reply still
            // reports the check-phase step.
            var progress = this.ProgressStep;

            //increment file index
            if (FileListPacketIndex == FileList[FileListIndex].Count - 1)
            {
                if (FileListIndex == FileList.Length - 1)
                {
                    //when file checks complete, get files to transfer
                    InFileTransferMode = true;
                    FileTransferMode = TransferMode.FILES;
                    FileList = FileTransferPlanner.GetFileTransferMessages();
                    FileListIndex = 0;
                    FileListPacketIndex = 0;
                    int numPackets = 0;
                    foreach(List<byte[]> filePackets in FileList)
                    {
                        numPackets += filePackets.Count;
                    }
                    // With checks, the file phase covers 92 of the 100; for example, 460 packets
                    // give 92 / 460 * 50 = 10 per update.
                    ProgressStep = (92.0 / numPackets) * PACKETS_TO_SEND_BETWEEN_STATUS_UPDATES;
                }
                else
                {
                    FileListIndex++;
                    FileListPacketIndex = 0;
                }
            }
            else
            {
                FileListPacketIndex++;
            }

            SendProgressUpdate(progress);

            ResetFileTransferTimer();

            communicationQueue.Enqueue(new BleJob
            {
                Job = FileList[FileListIndex][FileListPacketIndex],
                JobType = BleAccessType.Write
            });
        }

        /// <summary>
        /// Builds a 10-byte frame: the ProgressUpdate type byte, the double in bytes 1 to 8 in
        /// platform byte order, and a zero in byte 9. It is raised through MessageReceived as if it
        /// came from the device.
        /// </summary>
        private void SendProgressUpdate(double progressStep)
        {
            byte[] ftProgress = new byte[10];
            ftProgress[0] = (byte)IxlaRo.MessagingStack.MessagingEnums.MessageTypes.ProgressUpdate;
            BitConverter.GetBytes(progressStep).CopyTo(ftProgress, 1);
            ftProgress[9] = 0;

            RawMessageEventArgs handleMessage = new RawMessageEventArgs
            {
                Message = ftProgress
            };

            MessageReceived(this, handleMessage);
        }

        /// <summary>
        /// Ends a transfer either way; on failure FileTransferFailed carries the reason appended to
        /// a fixed text. Resetting InFileTransferMode lets a new FolderStructure job start and
        /// returns the worker to its 100 ms idle wait.
        /// </summary>
        private void ClearFileTransfer(bool success, string errorMessage = "")
        {
            if (!success)
            {
                CustomMessageException errorTransferException = new CustomMessageException
                {
                    MessageTitle = "System Update Failure",
                    CustomMessage = "The upgrading of the coach's System failed. " + errorMessage
                };

                if (FileTransferFailed != null)
                {
                    FileTransferFailed(this, errorTransferException);
                }
            }

            // Canceling also nulls the field, so the next ResetFileTransferTimer builds a fresh
            // timer.
            CancelFileTransferTimer();

            FileList = null;
            FileListIndex = -1;
            FileListPacketIndex = -1;
            InFileTransferMode = false;
            packetsSentSinceLastStatus = 0;
            FileTransferMode = TransferMode.NONE;
            FileTransferPlanner = null;
        }

        /// <summary>
        /// Raised only when there is a subscriber; the worker has already dropped the job and freed
        /// the characteristic before this runs.
        /// </summary>
        private void OnWriteFailed(Exception exceptionCaught)
        {
            if (WriteFailed != null)
            {
                BluetoothWriteErrorEventArgs failWrite = new BluetoothWriteErrorEventArgs();

                failWrite.ExceptionCaught = exceptionCaught;
                WriteFailed(this, failWrite);
            }
        }
    }
}
