/*
 * Settings entry that uploads the device logs to App Center by reporting a handled error named
 * "Send Logs". The user's name goes in the Email property and the log bytes go in a zip
 * attachment.
 */
using System;
using System.Collections.Generic;
using SoldeVo;

namespace MivaZo.ComponentViewModels.Settings
{
    public class SendLogsSetting : SelectableListItemViewModel
    {
        public SendLogsSetting(BaseViewModel parentView)
        {
            Parent = parentView;
        }

        public override string Name
        {
            get
            {
                return "Send Logs";
            }
        }

        public async override void Selected()
        {
            UserProfile userProfile = Parent.SettingsAccessor.GetUserInformation();
            // With no stored profile the Email value is null.
            Dictionary<string, string> properties = new Dictionary<string, string>()
            {
                { "Email", userProfile?.UserName }
            };

            byte[] logData = Logging.Logger.GetLogs();
            // The array always holds one element; it is null when GetLogs returns null, and the
            // error is then reported without logs.
            var attachmentLog = new Microsoft.AppCenter.Crashes.ErrorAttachmentLog[]
            {
                logData == null ? null : Microsoft.AppCenter.Crashes.ErrorAttachmentLog.AttachmentWithBinary(logData, "logs.zip", "application/x-zip-compressed")
            };

            Microsoft.AppCenter.Crashes.Crashes.TrackError(new Exception("Send Logs"), properties, attachmentLog);

            await Parent.ShowMessageDialog("Sent logs to App Center", "Logs Sent", "OK");
        }
    }
}
