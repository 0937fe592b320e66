/*
 * Base view model that pairs a BaseWidget with the ImageViewModels drawn for it and holds the
 * flags that decide whether they show. Subclasses rebuild or move the images through
 * UpdateWidgetState, ParseCoachCommand and RelocateComponents, and listeners follow the
 * ImagesReplaced and VisibilityChanged events.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using SoldeVo;
using Prism.Mvvm;
using IxlaRo;
using IxlaRo.MessagingStack.MessageData;
using MivaZo.EventArguments;

namespace MivaZo.ComponentViewModels.Widgets
{
    public class WidgetViewModel : BindableBase
    {
        ObservableCollection<ImageViewModel> images;
        bool showImages = true;
        bool isEnabled = true;

		public WidgetViewModel(BaseWidget widget)
        {
            Widget = widget;

            Images = new ObservableCollection<ImageViewModel>();
        }

        public bool IsVisible
        {
            get
            {
                // A visible value of 1 and configuration widgets are always visible; any other
                // value is resolved by PageViewViewModel.GetWidgetVisibility together with the
                // invert flag.
                if (Widget.visible == 1 || IsConfigurationWidget)
                {
                    return true;
                }

                return PageViewViewModel.GetWidgetVisibility(Widget.visible, Widget.EEPromBitInvert);
            }
        }

        public bool IsConfigurationWidget
        {
            get
            {
                return Widget.EEPromReadBTN;
            }
        }

		public event EventHandler<bool> VisibilityChanged;
        public event EventHandler<ImagesReplacedArgs> ImagesReplaced;

        public BaseWidget Widget { get; set; }

		public ObservableCollection<ImageViewModel> Images
		{
			get
			{
				return images;
			}
            set
            {
                ObservableCollection<ImageViewModel> oldImages = images;
                images = value;
                // Raised on every assignment, even of the same collection; OldImages is null for
                // the first set in the constructor.
                ImagesReplaced?.Invoke(this, new ImagesReplacedArgs() {
                    OldImages = oldImages,
                    NewImages = value
                });
            }
		}

		public PageViewViewModel Parent { get; set; }
		public GroupWidgetViewModel Group { get; set; }

		public virtual void UpdateWidgetState() { }

		public virtual bool ShowImages
		{
			get
			{
				return showImages;
			}
			set
			{
				if (showImages != value)
				{
					showImages = value;
					// The event argument is this flag's new value, not IsDisplayed; IsEnabled
					// raises the same event with its own value.
					VisibilityChanged?.Invoke(this, value);
				}
			}
		}

		public bool IsDisplayed
		{
			get
			{
				// True only when the widget is visible by configuration, not hidden through
				// ShowImages, and enabled.
				return this.IsVisible && this.ShowImages && this.IsEnabled;
			}
		}

        public bool IsEnabled
		{
			get
			{
				return isEnabled;
			}
			set
			{
				if (isEnabled != value)
				{
					isEnabled = value;
					VisibilityChanged?.Invoke(this, value);
				}
			}
		}

		public virtual void ParseCoachCommand(ActionCommand command) { }

		public void ClearImages()
		{
			// Removing from the end one at a time gives observers a Remove notification per item;
			// the collection object stays the same, so ImagesReplaced is not raised.
			while (Images.Count() > 0)
			{
				Images.RemoveAt(Images.Count() - 1);
			}
		}

		public virtual void RelocateComponents(double xMovement, double yMovement)
		{
			foreach (ImageViewModel imageViewModel in Images)
            {
                imageViewModel.XPosition += xMovement;
                imageViewModel.YPosition += yMovement;
            }
		}

        protected void NotifyUser(object notification) 
		{
			// The as cast passes null when the object is not a Notification.
			Parent.ShowErrorDialog(notification as Notification); 
		}

        /// <summary>
        /// Perform any tasks specific to the page disappearing to prepare for page views to be destroyed.
        /// </summary>
        public virtual void HandleDisappearing()
        {
        }
	}
}
