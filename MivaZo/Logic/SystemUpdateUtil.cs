/*
 * Downloads coach system data from the REST API and turns every failure in the download into a
 * CustomMessageException that carries a notification type, message text and title for display.
 * GetBTOMSystem returns the raw bytes for a system. GetFwFile downloads a zip archive and extracts
 * a firmware entry from it as a BtomFile. Both map failures the same way: a web error and
 * NoInternetException report being unable to connect, the latter at INFO rather than ERROR level,
 * and any other exception reports that data could not be retrieved.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http;
using IxsaTec;
using IxsaTec.Settings;
using MivaZo;
using System;
using IxlaRo.MessagingStack;
using System.IO.Compression;
using System.IO;
using IxsaTec.CustomExceptions;
using System.Threading.Tasks;
using IxlaRo.MessagingStack.MessageData;

namespace MivaZo.Logic
{
    public static class SystemUpdateUtil
    {
        public static async Task<byte[]> GetBTOMSystem(int systemId)
        {
            byte[] sysByte = null;
            try
            {
                string queryString = HttpRestService.ToQueryString(new Dictionary<string, string>
                {
                    { "systemId", systemId.ToString() }
                });
                string api_uri = $"{GlobalConfig.APIUrl}Coach/GetBTOMSystem{queryString}";

                sysByte = await HttpRestService.Instance.GetDataByte(api_uri);
            }
            catch (System.Net.WebException)
            {
                // Catch order matters here: the specific cases are tested before the general
                // Exception clause, which would otherwise absorb them.
                throw new IxsaTec.CustomExceptions.CustomMessageException
                {
                    Type = (int)Notification.NotificationTypes.ERROR,
                    CustomMessage = HttpRestService.UnableToConnectMessage,
                    MessageTitle = HttpRestService.UnableToConnectTitle
                };
            }
            catch (NoInternetException)
            {
                //display no internet
                throw new IxsaTec.CustomExceptions.CustomMessageException
                {
                    Type = (int)Notification.NotificationTypes.INFO,
                    CustomMessage = HttpRestService.UnableToConnectMessage,
                    MessageTitle = HttpRestService.UnableToConnectTitle
                };
            }
            catch (Exception)
            {
                // Any other failure, such as a fault inside GetDataByte, becomes the
                // failed-to-retrieve message. As a result, the only exception the caller sees from
                // the download is CustomMessageException.
                throw new IxsaTec.CustomExceptions.CustomMessageException
                {
                    Type = (int)Notification.NotificationTypes.ERROR,
                    CustomMessage = HttpRestService.FailedToRetrieveDataMessage,
                    MessageTitle = HttpRestService.UnableToRetrieveTitle
                };
            }
            return sysByte;
        }

        public static async Task<BtomFile> GetFwFile(int systemId)
        {
            BtomFile fw = null;
            try
            {
                string queryString = HttpRestService.ToQueryString(new Dictionary<string, string>
                {
                    { "systemId", systemId.ToString() }
                });
                string api_uri = $"{GlobalConfig.APIUrl}Images/Files{queryString}";

                byte[] byteRes = await HttpRestService.Instance.GetDataByte(api_uri);
                byte[] fwBytes = null;
                // The whole download is held in memory and opened as an archive. Bytes that are
                // not a valid zip throw, and the general catch turns that into the
                // failed-to-retrieve message.
                using (ZipArchive archive = new ZipArchive(new MemoryStream(byteRes)))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // entry.Name is the file name without its folder path, so a .fw file in a
                        // subfolder also matches. The test is case-sensitive, so a name ending in
                        // .FW does not match.
                        if (entry.Name.EndsWith(".fw"))
                        {
                            using (var stream = entry.Open())
                            using (var memoryStream = new MemoryStream())
                            {
                                stream.CopyTo(memoryStream);
                                fwBytes = memoryStream.ToArray();
                            }
                            // Each match replaces fw, so when there are several firmware entries
                            // the last in archive order wins: a.fw then b.fw returns b.fw. With no
                            // match, the method returns null.
                            fw = new BtomFile(entry.Name, fwBytes, 
                                BtomFile.BtomFileTypes.FullCoach_FPGA_Harness);

                        }
                    }
                }
            }
            catch (System.Net.WebException)
            {
                throw new IxsaTec.CustomExceptions.CustomMessageException
                {
                    Type = (int)Notification.NotificationTypes.ERROR,
                    CustomMessage = HttpRestService.UnableToConnectMessage,
                    MessageTitle = HttpRestService.UnableToConnectTitle
                };
            }
            catch (NoInternetException)
            {
                //display no internet
                throw new IxsaTec.CustomExceptions.CustomMessageException
                {
                    Type = (int)Notification.NotificationTypes.INFO,
                    CustomMessage = HttpRestService.UnableToConnectMessage,
                    MessageTitle = HttpRestService.UnableToConnectTitle
                };
            }
            catch (Exception)
            {
                throw new IxsaTec.CustomExceptions.CustomMessageException
                {
                    Type = (int)Notification.NotificationTypes.ERROR,
                    CustomMessage = HttpRestService.FailedToRetrieveDataMessage,
                    MessageTitle = HttpRestService.UnableToRetrieveTitle
                };
            }
            return fw;
        }
    }
}
