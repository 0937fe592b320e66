/*
 * Settings entry that, when selected, navigates to the video configuration page by name without
 * passing any parameters.
 */
using Prism.Commands;
using System;

namespace MivaZo.ComponentViewModels.Settings
{
    public class VideoConfigurationSetting : SelectableListItemViewModel
    {
        public VideoConfigurationSetting(BaseViewModel parentView)
        {
            Parent = parentView;
        }

        public override string Name
        {
            get
            {
                return "Video Source Configuration";
            }
        }

        public override async void Selected()
        {
            // The page is named by a literal string, which must match the name it is registered
            // under.
            await Parent.NavigationService.NavigateAsync("VideoConfigurationPage");
        }
    }
}
