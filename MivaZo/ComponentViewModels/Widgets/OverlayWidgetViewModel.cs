/*
 * Overlay widget that shows while visible and, when bound to a state, only while on. It copies its
 * ShowImages value onto every registered dependant widget, and it adds its background image once,
 * with opacity scaled from the configured value.
 */
using System.Collections.Generic;
using SoldeVo;
using System.Linq;

namespace MivaZo.ComponentViewModels.Widgets
{
    public class OverlayWidgetViewModel : FunctionalWidgetViewModel
    {
        public OverlayWidget overlayWidget { get; set; }

        List<WidgetViewModel> DependantWidgets { get; set; } = new List<WidgetViewModel>();

        public OverlayWidgetViewModel(OverlayWidget widget) : base(widget)
        {
            overlayWidget = widget;
        }

        public void ClearDependantWidgets()
        {
            // Dependants are released shown, so none stays hidden by an overlay it no longer
            // follows.
            foreach (var widget in DependantWidgets)
            {
                widget.ShowImages = true;
            }

            DependantWidgets.Clear();
        }

        public void AddDependantWidget(WidgetViewModel widget)
        {
            if (!DependantWidgets.Contains(widget))
            {
                DependantWidgets.Add(widget);
                // A new dependant takes the overlay's current state at once instead of waiting for
                // the next update.
                widget.ShowImages = ShowImages;
            }
        }

        public ImageViewModel BackgroundImage { get; set; }

		public override void UpdateWidgetState()
		{
			base.UpdateWidgetState();

			// With both values negative there is no state binding, and the overlay counts as
			// active whenever it is visible.
			var hasComponents = overlayWidget.idMapIndex >= 0 || (overlayWidget.swldVbus >= 0);
			var activeStateDisplayed = !(hasComponents) || (hasComponents && IsOn);
            ShowImages = this.IsVisible && activeStateDisplayed;

            // The null check creates the background only once; later updates keep the same view
            // model in Images.
            if (BackgroundImage == null && overlayWidget.Images.Count > 0)
            {
                var baseComponent = overlayWidget.Images.FirstOrDefault(ci => ci.Image != null);
                var baseImage = baseComponent != null ? baseComponent.Image : null;
                if (baseImage != null)
                {
                    BackgroundImage = new ImageViewModel(baseImage, this);
                    BackgroundImage.Opacity = overlayWidget.backgroundOpacity / OverlayWidget.BackgroundOpacityMax;

                    Images.Add(BackgroundImage);
                }
            }

            foreach (var widget in DependantWidgets)
            {
        		widget.ShowImages = this.ShowImages;
            }

		}
	}
}
