// Stand-in for Android's API (Android.Graphics, Android.Graphics.Drawables, Android.Renderscripts):
// not Android, just the members this project calls, written from how its files call them. Nothing
// is drawn: bitmaps, canvases and RenderScript allocations only hold sizes; resources and assets
// are looked up so that a missing file fails.
using System;
using Android.Content.Res;

namespace Android.Graphics
{
    public struct Color
    {
        public static Color Transparent => default;
    }

    public class Typeface
    {
        /// <summary>Throws when Assets/NAME is missing.</summary>
        public static Typeface CreateFromAsset(AssetManager mgr, string path)
        {
            mgr.Host.AssetFile(path);
            return new Typeface();
        }
    }

    public class Bitmap
    {
        internal int Width { get; private set; }
        internal int Height { get; private set; }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("width and height must be > 0");
            return new Bitmap { Width = width, Height = height };
        }

        public sealed class Config
        {
            Config() { }
            public static readonly Config Argb8888 = new Config();
        }
    }

    public static class BitmapFactory
    {
        /// <summary>Throws when the image's file is missing; the bitmap is icon-sized.</summary>
        public static Bitmap DecodeResource(Resources res, int id)
        {
            res.Host.ImageFile(id);
            return Bitmap.CreateBitmap(96, 96, Bitmap.Config.Argb8888);
        }
    }

    public class Canvas
    {
        public Canvas(Bitmap bitmap) { }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable { }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { }
    }

    public class InsetDrawable : Drawable
    {
        public InsetDrawable(Drawable drawable, int insetLeft, int insetTop, int insetRight, int insetBottom) { }
    }
}

namespace Android.Renderscripts
{
    using Android.Graphics;

    public class RenderScript
    {
        public static RenderScript Create(Android.Content.Context context) => new RenderScript();
    }

    public class Element
    {
        public static Element U8_4(RenderScript rs) => new Element();
    }

    /// <summary>The shape of an allocation: its size.</summary>
    public class Type
    {
        internal int X, Y;
    }

    public class Allocation
    {
        public Type Type { get; private set; }

        public static Allocation CreateFromBitmap(RenderScript rs, Bitmap bitmap) => new Allocation { Type = new Type { X = bitmap.Width, Y = bitmap.Height } };
        public static Allocation CreateTyped(RenderScript rs, Type type) => new Allocation { Type = type };

        public void CopyTo(Bitmap bitmap) { }
        public void Destroy() { }
    }

    public class ScriptIntrinsicBlur
    {
        public static ScriptIntrinsicBlur Create(RenderScript rs, Element e) => new ScriptIntrinsicBlur();

        public void SetRadius(float radius) { }

        public void SetInput(Allocation input) { }
        public void ForEach(Allocation output) { }
        public void Destroy() { }
    }
}
