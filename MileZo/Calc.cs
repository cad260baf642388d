/*
 * Static helpers for WPF code: turning a style name into a FontStyle, encoding a bitmap to a file,
 * blending bytes and colors, converting colors to and from "#AARRGGBB" text, converting between
 * RGB and HSV, and drawing a checkerboard bitmap. ColorToStr and StrToColor use the same fixed
 * layout, so each reads back what the other writes. RgbToHsv produces HsvColor values, and
 * HsvToRgb turns them back into a Color, keeping alpha unchanged.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MileZo
{
    public class Calc
    {
        /// <summary>
        /// The match is exact and case-sensitive, so null, "italic" or any other text gives Normal.
        /// </summary>
        public static FontStyle StrToFontStyle(string name)
        {
            if (name == "Italic") return FontStyles.Italic;
            if (name == "Oblique")return FontStyles.Oblique;
            return FontStyles.Normal;
        }

        public static void SaveImage(ImageType type,BitmapSource bmp,string path)
        {
            // FileMode.Create truncates an existing file. The file is opened before the image type
            // is checked, so an unsupported type still creates the file before the exception is
            // thrown. The finally block closes the stream on every path.
            FileStream fs=new FileStream(path,FileMode.Create);
            try
            {
                BitmapEncoder encoder=null;
                if(type==ImageType.Png)
                {
                    encoder = new PngBitmapEncoder();
                }
                else if (type == ImageType.Bmp)
                {
                    encoder = new BmpBitmapEncoder();
                }
                else if (type == ImageType.Jpg)
                {
                    encoder = new JpegBitmapEncoder();
                }
                else
                {
                    throw new InvalidOperationException();
                }
                // The encoder gets exactly one frame, so the file holds a single image.
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                encoder.Save(fs);
                fs.Flush();
            }
            finally
            {
                fs.Close();
            }
        }

        public static byte Leap(byte b1,byte b2,double ratio)
        {
            // Ratio 0 gives b1 and ratio 1 gives b2. The cast truncates rather than rounds, so
            // Leap(0, 255, 0.5) is 127.5, which becomes 127.
            return (byte)(b1 * (1.0 - ratio) + b2 * ratio);
        }

        public static Color Leap(Color c1,Color c2,double ratio)
        {
            // Alpha is blended the same way as the colour channels, so two colours with different
            // opacity also blend their transparency.
            byte a = Leap(c1.A, c2.A, ratio);
            byte r = Leap(c1.R, c2.R, ratio);
            byte g = Leap(c1.G, c2.G, ratio);
            byte b = Leap(c1.B, c2.B, ratio);
            return Color.FromArgb(a, r, g, b);
        }

        public static string ColorToStr(Color color)
        {
            // Each channel becomes two uppercase hex digits, so opaque red gives "#FFFF0000" and
            // every result is nine characters long.
            return "#" +
                color.A.ToString("X2") +
                color.R.ToString("X2") +
                color.G.ToString("X2") +
                color.B.ToString("X2");
        }

        public static Color StrToColor(string str)
        {
            // The first character is skipped without being checked. A string shorter than nine
            // characters makes Substring throw, and non-hex digits make byte.Parse throw. Any
            // characters after the ninth are ignored.
            byte a = byte.Parse(str.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
            byte r = byte.Parse(str.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            byte g = byte.Parse(str.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
            byte b = byte.Parse(str.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// H comes out in degrees from 0 up to but not including 360, while S and V are in 0..1.
        /// For example, (255,128,0) takes the red branch: h = 60*128/255 ≈ 30.1, s = 1, v = 1.
        /// </summary>
        public static HsvColor RgbToHsv(Color color)
        {
            byte r = color.R;
            byte g = color.G;
            byte b = color.B;

            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));

            //H
            double h;
            // For greys, hue has no meaning, so it is set to 0 and the branches below are never
            // reached with max - min equal to 0.
            if (min == max)
            {
                h = 0;
            }
            else if (r >= g && r >= b)
            {
                // When two channels tie for the maximum, red wins over green and green wins over
                // blue. This branch goes negative when b > g. For example, (255,0,128) gives about
                // -30.1, which is wrapped to about 329.9 below.
                h = 60 * (g - b) / (max - min);
            }
            else if (g >= r && g >= b)
            {
                h = 60 * (b - r) / (max - min) + 120;
            }
            else
            {
                h = 60 * (r - g) / (max - min) + 240;
            }
            if (h < 0)
                h += 360;

            //S
            double s;
            // max is 0 only for black, where saturation is set to 0 to avoid dividing by zero.
            if (max != 0)
            {
                s = (max - min) / max;
            }
            else 
            {
                s = 0;
            }
            double v = max / 255;

            return new HsvColor(color.A, h, s, v);
        }

        /// <summary>
        /// The inverse of RgbToHsv. It expects s and v in 0..1 and h in 0..360. For example, h=30,
        /// s=1, v=1 gives sector 0, f=0.5, p=0, t=0.5, and the result is (255,127,0).
        /// </summary>
        public static Color HsvToRgb(byte a,double h, double s, double v)
        {
            // Sector 0..5 of the hue circle; % 6 maps h=360 back to sector 0. f is the position
            // within the sector, taken before the wrap so that h=360 gives 0 like h=0.
            int h_se = (int)(h / 60) % 6;
            double f = h / 60.0 - (int)(h / 60);
            double p = v * (1.0 - s);
            double q = v * (1.0 - f * s);
            double t = v * (1.0 - (1.0 - f) * s);

            double r, g, b;
            if (h_se == 0)
            {
                r = v;
                g = t;
                b = p;
            }
            else if (h_se == 1)
            {
                r = q;
                g = v;
                b = p;
            }
            else if (h_se == 2)
            {
                r = p;
                g = v;
                b = t;
            }
            else if (h_se == 3)
            {
                r = p;
                g = q;
                b = v;
            }
            else if (h_se == 4)
            {
                r = t;
                g = p;
                b = v;
            }
            else
            {
                r = v;
                g = p;
                b = q;
            }
            // Truncating each channel when scaling back to 0..255 means a round trip through
            // RgbToHsv can come back one step lower.
            return Color.FromArgb(a, (byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
        }

        public static Color HsvToRgb(HsvColor hsv)
        {
            return HsvToRgb(hsv.A, hsv.H, hsv.S, hsv.V);
        }

        //¸ø¶¨Ä¬Ïà«¥«¥±³¾°Í¼
        public static BitmapSource GetAlphaBackImage(int width, int height,int rect_size)
        {
            // A white fill is drawn first, then dark grey squares where j+k is even, giving a
            // checkerboard. The loops run to <= so a partial row or column at the edge is still
            // covered. For example, width 30 with squares of 11 draws columns at 0, 11 and 22.
            // rect_size must not be 0.
            Color back_color = Colors.DarkGray;
            SolidColorBrush back_brush = new SolidColorBrush(back_color);

            DrawingVisual visual = new DrawingVisual();
            DrawingContext context = visual.RenderOpen();
            context.DrawRectangle(new SolidColorBrush(Colors.White), null, new Rect(0, 0, width, height));

            //»æ»ÆÎ¨Ò»ÔìÐÍ
            for(int j=0;j<=width/rect_size;j++)
            {
                for(int k=0;k<=height/rect_size;k++)
                {
                    if((j+k)%2==0)
                    {
                        context.DrawRectangle(back_brush, null, new Rect(j * rect_size, k * rect_size, rect_size, rect_size));
                    }
                }
            }
            context.Close();

            //½«DrawingVisualÊä³öÎªBitmap
            RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            // The bitmap is created at 96 DPI, where device-independent units equal pixels, so the
            // squares come out exactly rect_size pixels wide.
            bmp.Render(visual);
            return bmp;
        }
    }
    /// <summary>
    /// Holds the alpha byte plus H in degrees and S and V in 0..1, as RgbToHsv produces them.
    /// </summary>
    public class HsvColor
    {
        public byte A
        {
            get;set;
        }
        public double H
        {
            get;set;
        }
        public double S
        {
            get;set;
        }
        public double V
        {
            get;set;
        }

        public HsvColor()
        { }

        public HsvColor(byte a,double h,double s,double v)
        {
            this.A = a;
            this.H = h;
            this.S = s;
            this.V = v;
        }
    }
}
