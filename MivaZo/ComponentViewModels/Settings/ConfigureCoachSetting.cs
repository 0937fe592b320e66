/*
 * Settings entry labelled "Reconfigure Coach" whose selection navigates straight to the page that
 * NavigationLogic.CoachConfigurationNavigationPage returns, with no confirmation step.
 */
using System;
using MivaZo.Logic;

namespace MivaZo.ComponentViewModels.Settings
{
    public class ConfigureCoachSetting : SelectableListItemViewModel
    {
        public ConfigureCoachSetting(BaseViewModel parentView)
        {
            Parent = parentView;
        }

        public override string Name
        {
            get
            {
                return "Reconfigure Coach";
            }
        }

        public async override void Selected()
        {
            await Parent.NavigationService.NavigateAsync(NavigationLogic.CoachConfigurationNavigationPage());
        }
    }
}
