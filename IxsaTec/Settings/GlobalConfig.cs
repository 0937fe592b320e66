/*
 * Works out the backend root and API base URLs, and holds fixed file names and integer page and
 * command identifiers. WebRoot and APIUrl are fixed once, when the class initialises, so later
 * changes to the SystemSettings flags don't move them. ApiType and ApiUrl read the flags on each
 * call.
 */
using System;
using Xamarin.Forms;

namespace IxsaTec.Settings
{
    public static class GlobalConfig
    {
        private static readonly string DebugUrl = "https://dev.app-backend.example";
        private static readonly string CustomerStagingUrl = "https://staging.app-backend.example";
        private static readonly string ProductionUrl = "https://app-backend.example";

        /// <summary>
        /// Precedence is a non-empty WEB_ROOT, then ReleaseMode, then CustomerStagingMode, else the
        /// debug root; with the default flags and no WEB_ROOT, it returns the production root.
        /// </summary>
        private static string findWebRoot()
        {
            // The WEB_ROOT environment setting, where set, comes first.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEB_ROOT"))) {
                return Environment.GetEnvironmentVariable("WEB_ROOT");
            }
            if (SystemSettings.ReleaseMode) {
                return ProductionUrl;
            }
            if (SystemSettings.CustomerStagingMode) {
                return CustomerStagingUrl;
            }
            return DebugUrl;
        }
        
        /// <summary>
        /// Uses the same flag order as findWebRoot but ignores WEB_ROOT, so ApiUrl(ApiType()) can
        /// differ from WebRoot.
        /// </summary>
        public static int ApiType()
        {
            if (SystemSettings.ReleaseMode) {
                return 0;
            }
            if (SystemSettings.CustomerStagingMode) {
                return 1;
            }
            return 2;
        }

        public static string ApiUrl(int type)
        {
            switch (type) {
                case 0:
                    return ProductionUrl;
                case 1:
                    return CustomerStagingUrl;
                case 2:
                    return DebugUrl;
            }

            // Any code other than 0, 1 or 2 gives an empty string instead of throwing.
            return String.Empty;
        }
        
        public static string SystemImagesJsonFile => "currentFolderImagesJson.txt";
        public static string SystemJsonFile => "currentFolderJson.txt";
        public static string ZipFile => "currentFolderImages.zip";

        /// <summary>
        /// Static initialisers run in textual order, so the URL fields above are set before this
        /// call and WebRoot is set before APIUrl; reordering them would yield nulls. Reassigning
        /// WebRoot later leaves APIUrl unchanged.
        /// </summary>
        public static string WebRoot = findWebRoot();
        public static readonly string APIUrl = string.Format("{0}/{1}/", WebRoot, "api");
        public static readonly int ConfigurationPageId = 65024; //page id for configure coach
        public static readonly int JCMDPressedStart = 65440;
        public static readonly int JCMDPressedEnd = 65455;
        public static readonly int IdSetupPageId = 65031;
        public static readonly int FeatureCodePageId = 65033;

        /// <summary>
        /// KEYPAD_0 through KEYPAD_9 are consecutive, so KEYPAD_0 + n is the constant for digit n.
        /// </summary>
        public static readonly int KEYPAD_0 = 65472;
        public static readonly int KEYPAD_1 = 65473;
        public static readonly int KEYPAD_2 = 65474;
        public static readonly int KEYPAD_3 = 65475;
        public static readonly int KEYPAD_4 = 65476;
        public static readonly int KEYPAD_5 = 65477;
        public static readonly int KEYPAD_6 = 65478;
        public static readonly int KEYPAD_7 = 65479;
        public static readonly int KEYPAD_8 = 65480;
        public static readonly int KEYPAD_9 = 65481;

        public static readonly int PASSCODE_ENTER = 65482;
        public static readonly int FEATURE_CODE_ENTER = 65483;
        public static readonly int MEMORY_MAP_LOAD = 65484;
        public static readonly int FEATURE_CODE_LOAD = 65485;
    }
}
