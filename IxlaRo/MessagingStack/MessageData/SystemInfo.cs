/*
 * Describes a system by id, name, version and configuration, with a display label derived from
 * them.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    using System;

    public class SystemInfo
    {
        /// <summary>
        /// Negative Id gives an empty string; otherwise Name "Pump", Configuration 3 and Version 7
        /// give "Pump [3v7]".
        /// </summary>
        public string DisplayName
        {
            get
            {
                //A noSystem ID will always be -1;
                if (Id < 0)
                    return string.Empty;
                else
                    return $"{Name} [{Configuration}v{Version}]";
            }
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
        public int Configuration { get; set; }
    }
}
