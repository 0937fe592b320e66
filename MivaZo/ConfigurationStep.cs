/*
 * Steps take default values in declared order, Name 0 through Finished 4.
 */
namespace MivaZo
{
    public enum ConfigurationStep
    {
        Name,
        ConnectToWifi,
        InstallSoftware,
        InstallSystem,
        Finished
    }
}
