// Stand-in for the LibVLCSharp.Forms package (not served here): VideoView, a Xamarin.Forms view
// holding the served LibVLCSharp's MediaPlayer; playing is that package's work.
using LibVLCSharp.Shared;
using Xamarin.Forms;

namespace LibVLCSharp.Forms.Shared
{
    public class VideoView : View
    {
        MediaPlayer mediaPlayer;

        public MediaPlayer MediaPlayer
        {
            get => mediaPlayer;
            set { mediaPlayer = value; OnPropertyChanged(); }
        }
    }
}
