/*
 * Holds the IAppSettingsAccess implementation, resolved once through DependencyService.
 */
using Xamarin.Forms;

namespace IxsaTec.Settings
{
    public class MobileSettings
    {
        public static readonly IAppSettingsAccess SettingsAccessor = DependencyService.Get<IAppSettingsAccess>();
    }
}
