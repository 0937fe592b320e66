namespace MivaZo.DependencyInterfaces
{
    /// <summary>
    /// Gives the running app's version as text, for display.
    /// </summary>
    public interface IAppVersion
    {
        /// <summary>
        /// Returns the application's string representation.
        /// </summary>
        /// <returns>The application's version number.</returns>
        string GetAppVersion();
    }
}
