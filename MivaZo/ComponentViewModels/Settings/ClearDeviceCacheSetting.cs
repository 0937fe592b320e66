/*
 * Settings entry that asks for confirmation, then clears the parent's cache and the widget cache
 * behind a loading overlay and reports completion; choosing Cancel changes nothing.
 */
using System;
using MivaZo;
using SoldeVo;
using MivaZo.Logic;

namespace MivaZo.ComponentViewModels.Settings
{
    public class ClearDeviceCacheSetting : SelectableListItemViewModel
    {
        public ClearDeviceCacheSetting(BaseViewModel parentView)
        {
            Parent = parentView;
        }

        public override string Name
        {
            get
            {
                return "Clear Cached Interface";
            }
        }

        public async override void Selected()
        {
            bool memberConfirmedClear = await Parent.ShowConfirmationDialog("Are you sure?", "Your device will cache the interface again the next time you connect to your coach.", "Yes", "Cancel");

            if (memberConfirmedClear)
            {
                Parent.DeviceController.ShowLoadingOverlay(false);
                Parent.ClearCache();
                MobileCacheLogic.ClearWidgetCache();
                // The overlay comes down before the completion dialog opens, so both clears have
                // finished when the member sees the message.
                Parent.DeviceController.HideLoadingOverlay();

                await Parent.ShowMessageDialog("All cached interface data has been cleared", "Cache cleared", "OK");
            }
        }
    }
}
