/*
 * Fetches software update data from the REST API under a SoftwareUpdates/ address.
 * GetCurrentSoftwareInfo returns the software record for a coach, and GetSoftwareUpdate takes such
 * a record and downloads its package as raw bytes. Both turn any exception into a null result, so
 * callers test for null rather than catching.
 */
using SolreDor;
using SoldeVo;
using IxlaRo.MessagingStack;
using MessageData = IxlaRo.MessagingStack.MessageData;
using IxsaTec;
using IxsaTec.Settings;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MivaZo.Logic
{
    public class SoftwareUpdatesLogic
    {

        /// <summary>
        /// Built once from GlobalConfig.APIUrl when the class is first used.
        /// </summary>
        private static string softwareUpdateUri = String.Format("{0}{1}", GlobalConfig.APIUrl, "SoftwareUpdates/");

        public static async Task<SoftwareInformation> GetCurrentSoftwareInfo(string id, int coachType)
        {
            SoftwareInformation softInfo;
            try
            {
                string queryString = HttpRestService.ToQueryString(new Dictionary<string, string>
                {
                    { "id", id },
                    { "coachType", coachType.ToString() }
                });
                string api_uri = $"{softwareUpdateUri}ByCoachV2/{queryString}";
                // Any exception while querying leaves softInfo null, so a null return covers every
                // kind of failure.
                softInfo = await HttpRestService.Instance.GetData<SoftwareInformation>(api_uri);
            }
            catch (Exception)
            {
                softInfo = null;
            }
            return softInfo;
        }

        public static async Task<MessageData.SoftwareUpdate> GetSoftwareUpdate(SoftwareInformation softwareInfo)
        {
            MessageData.SoftwareUpdate software;
            try
            {
                // softwareInfo must not be null; reading its Id would throw, and the catch below
                // would then return null.
                string queryString = HttpRestService.ToQueryString(new Dictionary<string, string>
                {
                    { "id", softwareInfo.Id.ToString() }
                });

                string api_uri = $"{softwareUpdateUri}/{queryString}";

                HttpResponseMessage response = await HttpRestService.Instance.GetDataResponse(api_uri);
                // An error status throws in GetDataResponse, so only a success body is passed on
                // as the zip.
                byte[] zipResponse = await response.Content.ReadAsByteArrayAsync();
                // Pairs the record passed in with the downloaded bytes, so the result carries both
                // the software details and the package.
                software = new MessageData.SoftwareUpdate
                {
                    SoftwareInfo = softwareInfo,
                    SoftwareUpdateZip = zipResponse
                };
            }
            catch (Exception)
            {
                software = null;
            }
            return software;
        }
    }
}
