/*
 * Returns the installed app's version name, which the package manager looks up by the app's own
 * package name.
 */
using MivaZo.DependencyInterfaces;

namespace IxsaRia.Droid.SystemAccess
{
    public class AppVersion : IAppVersion
    {
        public string GetAppVersion()
        {
            var context = Android.App.Application.Context;
            var pm = context.PackageManager;
            var info = pm.GetPackageInfo(context.PackageName, 0);

            return info.VersionName;
        }
    }
}
