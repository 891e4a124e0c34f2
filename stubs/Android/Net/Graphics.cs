// Stand-in for the Android platform: Android.Graphics (colours, bitmaps kept as size + bytes, drawables) and Android.Media.
using System;
using System.IO;

namespace Android.Graphics
{
    public partial struct Color
    {
        readonly int V;
        public Color(int argb) { V = argb; }
        public static Color LightGray => new Color(unchecked((int)0xFFD3D3D3));
        public static implicit operator int(Color c) => c.V;

        // #RRGGBB or #AARRGGBB, as android.graphics.Color.parseColor.
        public static Color ParseColor(string colorString)
        {
            // Unlike Android, which also accepts colour names such as "red", only the hex forms
            // pass here, and a bad hex digit gives FormatException from Convert instead of the
            // argument exception.
            if (colorString == null || colorString.Length != 7 && colorString.Length != 9 || colorString[0] != '#') throw new ArgumentException("Unknown color");
            uint v = Convert.ToUInt32(colorString.Substring(1), 16);
            return new Color(unchecked((int)(colorString.Length == 7 ? v | 0xFF000000 : v)));
        }

        public override string ToString() => "#" + V.ToString("X8");
    }

    public partial class Rect : Java.Lang.Object
    {
        public int Left, Top, Right, Bottom;
        public void Set(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    public partial class Point : Java.Lang.Object { public int X, Y; }
    public partial class Paint : Java.Lang.Object { }

    public partial class Matrix : Java.Lang.Object
    {
        internal float Sx = 1, Sy = 1;
        public bool PostScale(float sx, float sy) { Sx *= sx; Sy *= sy; return true; }
    }

    // A bitmap is its size and, when decoded, the encoded bytes it came from.
    public partial class Bitmap : Java.Lang.Object
    {
        /// <summary>
        /// Sizes below 1 become 1 here, whereas Android's createBitmap and createScaledBitmap throw
        /// IllegalArgumentException for a width or height of zero or less.
        /// </summary>
        internal Bitmap(int width, int height, byte[] data = null) { Width = Math.Max(1, width); Height = Math.Max(1, height); Data = data; }
        public int Width { get; }
        public int Height { get; }
        internal byte[] Data { get; }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(dstWidth, dstHeight, src.Data);
        /// <summary>
        /// x, y and filter are ignored and only the matrix's scale counts, with no check that the
        /// region lies inside the source, which Android does and throws on.
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter) =>
            new Bitmap((int)Math.Round(width * (m?.Sx ?? 1)), (int)Math.Round(height * (m?.Sy ?? 1)), source.Data);
        public override string ToString() => "Bitmap " + Width + "x" + Height;
    }

    public static partial class BitmapFactory
    {
        public partial class Options : Java.Lang.Object
        {
            public int InSampleSize { get; set; }
        }

        public static Bitmap DecodeStream(Stream @is, Rect outPadding, Options opts)
        {
            var ms = new MemoryStream();
            @is.CopyTo(ms);
            return DecodeByteArray(ms.ToArray(), 0, (int)ms.Length, opts);
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);

        // Reads the size from a PNG, GIF, BMP or JPEG header; other data decodes to null, as on Android.
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            var b = new byte[length];
            Array.Copy(data, offset, b, 0, length);
            var size = SizeOf(b);
            if (size == null) return null;
            // Android rounds InSampleSize down to a power of two, but here the raw value divides,
            // so 3 turns a 100x100 image into 33x33 where Android gives 50x50.
            int s = Math.Max(1, opts?.InSampleSize ?? 1);
            return new Bitmap(size.Value.w / s, size.Value.h / s, b);
        }

        // Stand-in: app resources are drawn as a launcher-icon-sized bitmap.
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id) => new Bitmap(192, 192);

        static (int w, int h)? SizeOf(byte[] b)
        {
            int Be(int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = v << 8 | b[i + k]; return v; }
            int Le(int i, int n) { int v = 0; for (int k = n - 1; k >= 0; k--) v = v << 8 | b[i + k]; return v; }
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return (Be(16, 4), Be(20, 4));
            if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return (Le(6, 2), Le(8, 2));
            if (b.Length >= 26 && b[0] == 'B' && b[1] == 'M') return (Le(18, 4), Math.Abs(Le(22, 4)));
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
            for (int i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) return null;
                int marker = b[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC) return (Be(i + 7, 2), Be(i + 5, 2));
                i += 2 + Be(i + 2, 2);
            }
            return null;
        }
    }

    public partial class ColorFilter : Java.Lang.Object { }
    public enum BlendMode { SrcAtop = 10, SrcIn = 6, Multiply = 24 }

    public partial class BlendModeColorFilter : ColorFilter
    {
        public BlendModeColorFilter(Color color, BlendMode mode) { }
    }

    public partial class PorterDuff : Java.Lang.Object
    {
        public enum Mode { SrcAtop = 9, SrcIn = 5, Multiply = 13 }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract partial class Drawable : Java.Lang.Object
    {
        public ColorFilter ColorFilter { get; private set; }
        public virtual void SetColorFilter(ColorFilter colorFilter) => ColorFilter = colorFilter;
        /// <summary>
        /// The mode is ignored and SrcAtop is always used, unlike Android, which applies the
        /// PorterDuff mode it is given.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = new BlendModeColorFilter(color, BlendMode.SrcAtop);
    }

    public partial class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { Color = color; }
        public Color Color { get; set; }
    }
}

namespace Android.Media
{
    public enum RingtoneType { Ringtone = 1, Notification = 2, Alarm = 4, All = 7 }
    public enum AudioContentType { Unknown = 0, Speech = 1, Music = 2, Movie = 3, Sonification = 4 }
    public enum AudioUsageKind { Unknown = 0, Media = 1, VoiceCommunication = 2, Alarm = 4, Notification = 5 }

    public partial class RingtoneManager : Java.Lang.Object
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) =>
            Android.Net.Uri.Parse("content://settings/system/" + (type == RingtoneType.Alarm ? "alarm_alert" : type == RingtoneType.Notification ? "notification_sound" : "ringtone"));
    }

    public sealed partial class AudioAttributes : Java.Lang.Object
    {
        public AudioContentType ContentType { get; private set; }
        public AudioUsageKind Usage { get; private set; }

        public partial class Builder : Java.Lang.Object
        {
            readonly AudioAttributes a = new AudioAttributes();
            public Builder SetContentType(AudioContentType contentType) { a.ContentType = contentType; return this; }
            public Builder SetUsage(AudioUsageKind usage) { a.Usage = usage; return this; }
            public AudioAttributes Build() => a;
        }
    }
}
