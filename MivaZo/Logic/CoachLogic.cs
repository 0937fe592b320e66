/*
 * Sends coach data out by two routes. Two async methods serialize objects to JSON with Newtonsoft
 * and post them under a Coach/ address through the shared HttpRestService instance, swallowing any
 * exception. SendDeviceInformation instead gathers mobile-device details into a message and passes
 * it down through the CommunicationCenter singleton. The two REST methods share the base address
 * in coachUri.
 */
using SolreDor;
using SoldeVo;
using IxlaRo.MessagingStack;
using MessageData = IxlaRo.MessagingStack.MessageData;
using IxsaTec;
using IxsaTec.Settings;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxlaRo;
using ConfigurationItems = IxlaRo.ConfigurationItems;

namespace MivaZo.Logic
{
    public class CoachLogic
    {

        /// <summary>
        /// This is a static initializer, so the address is built from GlobalConfig.APIUrl once,
        /// when the class is first used, and is not rebuilt afterwards.
        /// </summary>
        private static string coachUri = String.Format("{0}{1}", GlobalConfig.APIUrl, "Coach/");

        public static async Task UpdateCoachInfoApi(int systemId,
                                         int softwareId,
                                         string softwareBuildNumber,
                                         string coachId,
                                         string coachName,
                                         int coachType)
        {
            try
            {
                string api_uri = $"{coachUri}UpdateCoachDetails";
                // The software id goes into the request twice: as SoftwareUpdateId, and inside the
                // nested SoftwareUpdate object with the build number as its Tag.
                SoftwareInformation softInfo = new SoftwareInformation
                {
                    Id = softwareId,
                    Tag = softwareBuildNumber
                };
                string sendDataString = JsonConvert.SerializeObject(new Coach
                {
                    CoachId = coachId,
                    SystemId = systemId,
                    Name = coachName,
                    CoachType = coachType,
                    SoftwareUpdateId = softwareId,
                    SoftwareUpdate = softInfo
                });
                // The response is not examined, and the catch below hides any thrown failure, so
                // the caller cannot tell whether the update reached the server.
                await HttpRestService.Instance.SendDataAuthorized(api_uri, sendDataString);
            }
            catch (Exception)
            {
                // System not updated do nothing
            }
        }

        /// <summary>
        /// Being async void, this returns to its caller at the first await and cannot be awaited,
        /// so the caller never sees when it finishes or how it ended.
        /// </summary>
        public static async void UpdateCoachLinks(MessageData.CoachLinkInformation linkInfo)
        {
            try
            {
                string api_uri = $"{coachUri}UpdateCoachLinks";
                string sendDataString = JsonConvert.SerializeObject(linkInfo);
                await HttpRestService.Instance.SendDataAuthorized(api_uri, sendDataString);
            }
            catch (Exception)
            {
                // System not updated do nothing
            }
        }

        public static void SendDeviceInformation(IAppSettingsAccess settings)
        {
            CommunicationCenter cc = CommunicationCenter.GetInstance();
            // Combines the stored user profile and mobile id with the Bluetooth address, reconnect
            // flag and protocol versions held by the CommunicationCenter. There is no exception
            // handling here, so a failure in any of these reads or in PassDown reaches the caller.
            MessageData.MobileDeviceInformation info = new MessageData.MobileDeviceInformation
            {
                UserInfo = settings.GetUserInformation(),
                BluetoothMacAddress = cc.GetMacAddress(),
                MobileDeviceId = settings.MobileId,
                Reconnect = cc.IsReconnectingToCoach,
                MajorMPV = cc.MobileMajorMPV,
                MinorMPV = cc.MobileMinorMPV,
                MajorMPVBinary = ConfigurationItems.MessageProtocolVersion.BinaryMajorVersion,
                MinorMPVBinary = ConfigurationItems.MessageProtocolVersion.BinaryMinorVersion
            };
            Message msg = new Message
            {
                MessageType = MessagingEnums.MessageTypes.MobileDeviceDetails,
                Data = MessageSerializer.SerializeObject(info)
            };
            cc.PassDown(msg);
        }
    }
}
