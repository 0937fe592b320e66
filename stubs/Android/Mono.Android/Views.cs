// Stand-in for the view parts of Mono.Android the app's image renderer uses: window flags, views
// with their measured size and padding, image views, drawables, rectangles and the matrix.
namespace Android.Views
{
    [System.Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }

        public virtual void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public virtual void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
    }

    public class View : Java.Lang.Object
    {
        public int MeasuredWidth { get; protected set; }
        public int MeasuredHeight { get; protected set; }
        public virtual int PaddingLeft { get; }
        public virtual int PaddingRight { get; }
        public virtual int PaddingTop { get; }
        public virtual int PaddingBottom { get; }
    }

    public abstract class ViewGroup : View
    {
        protected abstract void OnLayout(bool changed, int l, int t, int r, int b);
    }
}

namespace Android.Graphics
{
    public class RectF : Java.Lang.Object
    {
        public float Left, Top, Right, Bottom;

        public RectF(float left, float top, float right, float bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
    }

    /// <summary>A scale-and-translate matrix (the only kind SetRectToRect makes).</summary>
    public class Matrix : Java.Lang.Object
    {
        public float ScaleX = 1, ScaleY = 1, TranslateX, TranslateY;

        public sealed class ScaleToFit : Java.Lang.Object
        {
            public static ScaleToFit Fill { get; } = new ScaleToFit();
        }

        /// <summary>Maps src onto dst, scaling each axis to fill it.</summary>
        public virtual bool SetRectToRect(RectF src, RectF dst, ScaleToFit stf)
        {
            // The stf argument is ignored and the result always fills; an empty src divides by
            // zero and leaves infinite or NaN scales while true is returned, where Android resets
            // to identity and returns false.
            ScaleX = (dst.Right - dst.Left) / (src.Right - src.Left);
            ScaleY = (dst.Bottom - dst.Top) / (src.Bottom - src.Top);
            TranslateX = dst.Left - src.Left * ScaleX;
            TranslateY = dst.Top - src.Top * ScaleY;
            return true;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
        public virtual int IntrinsicWidth => -1;
        public virtual int IntrinsicHeight => -1;
    }
}

namespace Android.Widget
{
    public class ImageView : Views.View
    {
        public sealed class ScaleType : Java.Lang.Object
        {
            public static ScaleType Matrix { get; } = new ScaleType();
        }

        ScaleType scaleType;

        public virtual void SetScaleType(ScaleType scaleType) => this.scaleType = scaleType;

        public virtual Graphics.Matrix ImageMatrix { get; set; } = new Graphics.Matrix();

        /// <summary>
        /// Always null here, since nothing ever sets it; an Android ImageView returns the drawable
        /// it is showing.
        /// </summary>
        public virtual Graphics.Drawables.Drawable Drawable { get; }
    }
}
