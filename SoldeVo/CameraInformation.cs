/*
 * Stores one camera's name, action, network address, protocol, stream and URL, tied to a
 * configuration by id, plus shared constants for default text and a camera count.
 */
namespace SoldeVo
{
    public class CameraInformation
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Action { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public int ConfigurationId { get; set; }
        public string Protocol { get; set; }
        public string StreamName { get; set; }
        public string URL { get; set; }

        public static readonly string CONVERTER_NAME = "Converter";
        public static readonly string ACAM_PREFIX = "ACAM ";
        public static readonly string DEFAULT_ACTION = "UNKNOWN";
        public static readonly string DEFAULT_CAMERA_ACTION = "Needs Configured";
        /// <summary>
        /// This is static readonly, not const, so callers read it at run time instead of copying
        /// the value.
        /// </summary>
        public static readonly int MAX_ACAMS = 15;
        
    }
}
