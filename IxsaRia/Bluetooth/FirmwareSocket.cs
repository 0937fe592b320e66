/*
 * Asks a device to switch into its firmware update mode. Setup subscribes to notifications on one
 * characteristic. SendMessage with DfuTransfer then starts a thread that waits 2 s and writes the
 * single enter command. A 3-byte reply of RESPONSE_CODE, ENTER_DFU_MODE and STATUS_OK is passed on
 * through MessageReceived as a one-byte STATUS_OK message, and any other notification raises
 * WriteFailed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxlaRo.MessagingStack.EventArgClasses;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace IxsaRia.Bluetooth
{
    public class FirmwareSocket
    {
        private readonly Plugin.BLE.Abstractions.Contracts.IService service;
        private ICharacteristic prepareCharacteristic;
        readonly Guid prepareGuid;

        private readonly byte ENTER_DFU_MODE = 0x01;
        private readonly byte STATUS_OK = 0x01;
        private readonly byte RESPONSE_CODE = 0x20;

        public event EventHandler<RawMessageEventArgs> MessageReceived;
        public event EventHandler WriteFailed;

        public FirmwareSocket(Plugin.BLE.Abstractions.Contracts.IService service, Guid prepareGuid)
        {
            this.service = service;
            this.prepareGuid = prepareGuid;
        }

        public async Task<bool> Setup()
        {
            prepareCharacteristic = await service.GetCharacteristicAsync(prepareGuid);

            if (prepareCharacteristic != null)
            {
                // Each Setup call adds one more subscription, and Teardown removes one.
                prepareCharacteristic.ValueUpdated += ReadNotifyMessage;
                await prepareCharacteristic.StartUpdatesAsync();

            }

            return prepareCharacteristic != null;
        }

        public bool Teardown()
        {
            bool success = true;

            if (prepareCharacteristic != null)
            {
                prepareCharacteristic.ValueUpdated -= ReadNotifyMessage;
                prepareCharacteristic?.StopUpdatesAsync();
            }

            prepareCharacteristic = null;

            return success;
        }

        /// <summary>
        /// Only DfuTransfer is acted on, and the payload is ignored. Each call starts another
        /// thread and another write.
        /// </summary>
        public void SendMessage(byte[] serializedMessage, BleAccessType jobType)
        {
            if (jobType == BleAccessType.DfuTransfer)
            {
                Thread dfuThread = new Thread(SendLater);
                dfuThread.Start();
            }
        }

        /// <summary>
        /// Waits 2 s and then writes the enter command. This runs on its own thread, so a write
        /// that throws is reported through WriteFailed.
        /// </summary>
        private async void SendLater()
        {
            await Task.Delay(2000);

            byte[] buffer = new byte[1];
            buffer[0] = ENTER_DFU_MODE;
            try
            {
                // With no characteristic, a completed task is awaited, so nothing is written and
                // no event is raised.
                await (prepareCharacteristic?.WriteAsync(buffer) ?? Task.CompletedTask);
            }
            catch (Exception)
            {
                OnWriteFailed();
            }
        }

        /// <summary>
        /// Unlike DfuSocket, the reply is handled directly on the callback, with no queue.
        /// </summary>
        void ReadNotifyMessage(object sender, CharacteristicUpdatedEventArgs args)
        {
            try
            {
                byte[] readMessage = args.Characteristic.Value;

                this.OnMessageReceived(readMessage);
            }
            catch (Exception)
            {
            }

        }

        private void OnMessageReceived(byte[] message)
        {


            if (MessageReceived != null)
            {
                // Nothing is raised while MessageReceived has no handler, not even WriteFailed.
                if (message.Length == 3 && message[0] == RESPONSE_CODE && message[1] == ENTER_DFU_MODE && message[2] == STATUS_OK)
                {
                    byte[] buffer = new byte[1];
                    buffer[0] = STATUS_OK;

                    RawMessageEventArgs args = new RawMessageEventArgs()
                    {
                        Message = buffer
                    };

                    MessageReceived(this, args);
                }
                else
                {
                    OnWriteFailed();
                }
            }
        }

        private void OnWriteFailed()
        {

            if (WriteFailed != null)
            {
                WriteFailed(this, null);
            }
        }
    }
}
