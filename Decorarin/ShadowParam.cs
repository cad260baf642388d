/*
 * Holds the shadow settings (colour string, offset and blur) and converts them for rendering: the
 * colour through MileZo.Calc.StrToColor, and the offset and blur into pixels scaled by the text
 * size against a reference of 32.
 */
using System.Windows;
using System.Windows.Media;
using MileZo;

namespace Decorarin
{
    /// <summary>
    /// 影パラメータ
    /// </summary>
    public class ShadowParam : ProjectBase
    {
        public string Color
        {
            get
            {
                return GetValue<string>("Color");
            }
            set
            {
                SetValue("Color", value);
            }
        }
        public double Offset
        {
            get
            {
                return GetValue<double>("Offset");
            }
            set
            {
                SetValue("Offset", value);
            }
        }
        public int Blur
        {
            get
            {
                return GetValue<int>("Blur");
            }
            set
            {
                SetValue("Blur", value);
            }
        }
        public ShadowParam()
        {
            Color = "#FFFFFFFF";
            Offset = 1;
            Blur = 5;
        }
        public Color GetColor()
        {
            return MileZo.Calc.StrToColor(Color);
        }

        public double GetShadowPixelOffset(TextParam param)
        {
            // Size 64 with the default Offset 1 moves the shadow 2 pixels; at Size 32 the value
            // passes through unchanged.
            return param.Size / 32d * Offset;
        }

        public double GetShadowPixelWeight(TextParam param)
        {
            // Blur is an int, but the result is a double: Size 48 with Blur 5 gives 7.5.
            return param.Size / 32d * Blur;
        }

    }
}
