// Stand-in for the Microsoft.AppCenter.Crashes package (not served here): TrackError keeps each
// report (exception, properties, attachments) in its own folder under
// LocalApplicationData/AppCenter/Crashes instead of sending it to App Center.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorAttachmentLog
    {
        internal byte[] Data;
        internal string FileName, ContentType;

        public static ErrorAttachmentLog AttachmentWithBinary(byte[] data, string filename, string contentType) =>
            new ErrorAttachmentLog { Data = data, FileName = filename, ContentType = contentType };
    }

    public static class Crashes
    {
        /// <summary>
        /// Everything is written on the calling thread before TrackError returns, so a disk error
        /// reaches the caller; the App Center SDK stores the report and sends it in the background.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AppCenter", "Crashes", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var report = new StringBuilder().AppendLine(exception.ToString());
            foreach (var p in properties ?? new Dictionary<string, string>())
                report.AppendLine("property " + p.Key + "=" + p.Value);
            foreach (var a in attachments ?? new ErrorAttachmentLog[0])
            {
                if (a == null) continue;
                var name = Path.GetFileName(a.FileName);
                File.WriteAllBytes(Path.Combine(dir, name), a.Data);
                report.AppendLine("attachment " + name + " " + a.ContentType);
            }
            File.WriteAllText(Path.Combine(dir, "report.txt"), report.ToString());
        }
    }
}
