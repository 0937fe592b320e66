/*
 * Widget view model holding a video source that raises SourceChanged with the new value whenever
 * the source changes; leaving the page clears the source.
 */
using System;
using SoldeVo;

namespace MivaZo.ComponentViewModels.Widgets
{
    public class VideoWidgetViewModel : WidgetViewModel
    {
        public VideoWidgetViewModel(BaseWidget widget) :base(widget)
        {
        }

        private string source = string.Empty;

        public event EventHandler<string> SourceChanged;

        public string Source
        {
            get
            {
                return source;
            }
            set
            {
                // Assigning an equal value raises nothing.
                if (source != value)
                {
                    source = value;
                    SourceChanged?.Invoke(this, value);
                }
            }
        }

        public override void UpdateWidgetState()
        {
            base.UpdateWidgetState();
        }

        public override void HandleDisappearing()
        {
            base.HandleDisappearing();

            // stop video if currently playing
            if (!String.IsNullOrEmpty(source))
            {
                // Assigns the field, not the property, so SourceChanged is not raised here.
                source = null;
            }
        }
    }
}
