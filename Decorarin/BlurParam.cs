/*
 * Holds the outer glow's colour string and weight, defaulting to "#FF666666" and 5, and turns the
 * weight into pixels scaled by the text size against a reference of 32: Size 64 with Weight 5
 * gives a 10-pixel glow, and Size 16 gives 2.5.
 */
using System.Windows;
using System.Windows.Media;

namespace Decorarin
{
    public class BlurParam : ProjectBase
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
        public double Weight
        {
            get
            {
                return GetValue<double>("Weight");
            }
            set
            {
                SetValue("Weight", value);
            }
        }
        public BlurParam()
        {
            Color = "#FF666666";
            Weight = 5;
        }
        public Color GetColor()
        {
            return MileZo.Calc.StrToColor(Color);
        }
        public double GetBlurPixelWeight(TextParam param)
        {
            return param.Size / 32d * Weight;
        }


    }
}
