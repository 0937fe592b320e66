/*
 * A video converter entry with configuration, version, release status, a stream endpoint and a
 * custom flag; DisplayName adds the configuration and version to Name only when both are positive.
 */
using System;

namespace SoldeVo
{
    public class VideoConverter: IAppVersioned
    {
        public string DisplayName
        {
            get
            {
                // Example: Name "Unit", Configuration 3 and Version 2 give "Unit 3v2"; with
                // Version 0 the result is just "Unit".
                if (Configuration > 0 && Version > 0)
                {
                    return String.Format("{0} {1}v{2}", Name, Configuration, Version);
                }
                else
                {
                    return Name;
                }
            }
        }
        public int Version { get; set; }
        public int Configuration { get; set; }
        public string Name { get; set; }
        public int? ReleaseStatusId { get; set; }
        public int Id { get; set; }
        public int VideoConfigurationNumber { get; set; }
        public DateTime? UpdatedAtTime { get; set; }
        /// <summary>
        /// New objects start with IsCustom false.
        /// </summary>
        public bool IsCustom { get; set; } = false;

        public string Protocol { get; set; }
        public int Port { get; set; }
        public string StreamName { get; set; }
        public string Ip { get; set; }
    }
}
