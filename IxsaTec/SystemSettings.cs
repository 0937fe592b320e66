/*
 * Mutable build-mode flags; ReleaseMode starts true, the others false.
 */
namespace IxsaTec
{
    public static class SystemSettings
    {
        public static bool DebugMode = false;
        public static bool InternalStagingMode = false;
        public static bool CustomerStagingMode = false;
        public static bool ReleaseMode = true;
    }
}
