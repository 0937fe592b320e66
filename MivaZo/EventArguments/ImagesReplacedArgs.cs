/*
 * Holds the old and the replacement ImageViewModel collections when a widget's images are swapped.
 */
using MivaZo.ComponentViewModels;
using System.Collections.ObjectModel;

namespace MivaZo.EventArguments
{
    public class ImagesReplacedArgs
    {
        public ObservableCollection<ImageViewModel> OldImages { get; set; }
        public ObservableCollection<ImageViewModel> NewImages { get; set; }
    }
}
