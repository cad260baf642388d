/*
 * Holds the glyph settings: size, colour, font weight, style, font name, and edge width and
 * colour. Size is the reference for each pixel conversion shown, here and in BlurParam and
 * ShadowParam, which multiply a setting by Size / 32, so weights and offsets are given as if Size
 * were 32. Colours stay strings until GetColor or GetEdgeColor parses them.
 */
using System.Windows;
using System.Windows.Media;


namespace Decorarin
{
    /// <summary>
    /// 文字パラメータ
    /// </summary>
    public class TextParam : ProjectBase
    {
        /// <summary>
        /// 文字サイズ
        /// </summary>
        /// <value>文字サイズ</value>
        public double Size { get { return GetValue<double>("Size"); } set { SetValue("Size", value); } }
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
        public int Weight
        {
            get
            {
                return GetValue<int>("Weight");
            }
            set
            {
                SetValue("Weight", value);
            }
        }
        public string Style
        {
            get
            {
                return GetValue<string>("Style");
            }
            set
            {
                SetValue("Style", value);
            }
        }
        public string Font
        {
            get
            {
                return GetValue<string>("Font");
            }
            set
            {
                SetValue("Font", value);
            }
        }
        public double EdgeWeight
        {
            get
            {
                return GetValue<double>("EdgeWeight");
            }
            set
            {
                SetValue("EdgeWeight", value);
            }
        }
        public string EdgeColor
        {
            get
            {
                return GetValue<string>("EdgeColor");
            }
            set
            {
                SetValue("EdgeColor", value);
            }
        }
        /// <summary>
        /// The colour string goes through MileZo's parser, and the defaults use the #AARRGGBB form.
        /// </summary>
        public Color GetColor()
        {
            return MileZo.Calc.StrToColor(Color);
        }
        public Color GetEdgeColor()
        {
            return MileZo.Calc.StrToColor(EdgeColor);
        }
        public double GetEdgePixelWeight()
        {
            // EdgeWeight 2 at Size 16 gives a 1-pixel edge; at the default Size 32 it gives 2.
            return Size / 32d * EdgeWeight;
        }

        public TextParam()
        {
            Size = 32;
            Font = "";
            Color = "#FF000000";
            EdgeColor = "#FFFFFFFF";
            // Weight is kept as the OpenType number, so FontWeights.Normal is stored as 400; Font
            // starts empty, while Style and EdgeWeight are left unset.
            Weight = FontWeights.Normal.ToOpenTypeWeight();
        }
    }
}
