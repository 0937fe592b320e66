// Stand-in for the MR.Gestures package (not served here): Image and Button are Xamarin.Forms views
// with the Down, Up and Panning gestures as events and bindable commands. The platform (phone host)
// reports a touch through RaiseDown/RaiseUp/RaisePanning with the touch points relative to the
// view; each raises the event, then runs the bound command with the event args as its parameter.
// As in the package, each class has its own command properties.
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace MR.Gestures
{
    public class DownUpEventArgs : EventArgs
    {
        public Point[] Touches { get; set; }
        public Rectangle ViewPosition { get; set; }
    }

    public class PanEventArgs : EventArgs
    {
        public Point[] Touches { get; set; }
        public Rectangle ViewPosition { get; set; }
    }

    static class Gesture
    {
        public static BindableProperty Command(string name, Type owner) =>
            BindableProperty.Create(name, typeof(ICommand), owner, null);

        public static void Raise<T>(VisualElement view, EventHandler<T> handler, BindableProperty command, T args)
        {
            handler?.Invoke(view, args);
            var c = (ICommand)view.GetValue(command);
            if (c != null && c.CanExecute(args)) c.Execute(args);
        }
    }

    public class Image : Xamarin.Forms.Image
    {
        public static readonly BindableProperty DownCommandProperty = Gesture.Command("DownCommand", typeof(Image));
        public static readonly BindableProperty UpCommandProperty = Gesture.Command("UpCommand", typeof(Image));
        public static readonly BindableProperty PanningCommandProperty = Gesture.Command("PanningCommand", typeof(Image));
        public event EventHandler<DownUpEventArgs> Down, Up;
        public event EventHandler<PanEventArgs> Panning;

        public void RaiseDown(params Point[] touches) =>
            Gesture.Raise(this, Down, DownCommandProperty, new DownUpEventArgs { Touches = touches, ViewPosition = Bounds });
        public void RaiseUp(params Point[] touches) =>
            Gesture.Raise(this, Up, UpCommandProperty, new DownUpEventArgs { Touches = touches, ViewPosition = Bounds });
        public void RaisePanning(params Point[] touches) =>
            Gesture.Raise(this, Panning, PanningCommandProperty, new PanEventArgs { Touches = touches, ViewPosition = Bounds });
    }

    public class Button : Xamarin.Forms.Button
    {
        public static readonly BindableProperty DownCommandProperty = Gesture.Command("DownCommand", typeof(Button));
        public static readonly BindableProperty UpCommandProperty = Gesture.Command("UpCommand", typeof(Button));
        public static readonly BindableProperty PanningCommandProperty = Gesture.Command("PanningCommand", typeof(Button));
        public event EventHandler<DownUpEventArgs> Down, Up;
        public event EventHandler<PanEventArgs> Panning;

        public void RaiseDown(params Point[] touches) =>
            Gesture.Raise(this, Down, DownCommandProperty, new DownUpEventArgs { Touches = touches, ViewPosition = Bounds });
        public void RaiseUp(params Point[] touches) =>
            Gesture.Raise(this, Up, UpCommandProperty, new DownUpEventArgs { Touches = touches, ViewPosition = Bounds });
        public void RaisePanning(params Point[] touches) =>
            Gesture.Raise(this, Panning, PanningCommandProperty, new PanEventArgs { Touches = touches, ViewPosition = Bounds });
    }
}
