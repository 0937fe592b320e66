/*
 * One software update with its number, configuration, version, tag and release notes, referenced
 * from Coach.SoftwareUpdate.
 */
namespace SoldeVo
{
    public class SoftwareInformation
    {
        public int Version { get; set; }
        public int Configuration { get; set; }
        public int SoftwareUpdateNumber { get; set; }
        public string SoftwareReleaseNotes { get; set; }
        public string Tag { get; set; }
        public int Id { get; set; }
    }
}
