namespace Decorarin
{
    /// <summary>
    /// Holds the measured layout of one decorated character. Width and Height are what %w and %h
    /// report in names and script lines.
    /// </summary>
    public class DecoTextImageSize
    {
        /// <summary>
        /// 幅
        /// </summary>
        /// <value>The width.</value>
        public double Width { get; set; }
        /// <summary>
        /// 高さ
        /// </summary>
        /// <value>The height.</value>
        public double Height { get; set; }
        /// <summary>
        /// x座標補正
        /// </summary>
        /// <value>The offset x.</value>
        public double OffsetX { get; set; }
        /// <summary>
        /// y座標補正
        /// </summary>
        /// <value>The offset y.</value>
        public double OffsetY { get; set; }
        /// <summary>
        /// 縁の幅
        /// </summary>
        /// <value>The edge weight.</value>
        public double EdgeWeight { get; set; }
        /// <summary>
        /// 影の幅
        /// </summary>
        /// <value>The shadow weight.</value>
        public double ShadowWeight { get; set; }
        /// <summary>
        /// 影のオフセット
        /// </summary>
        /// <value>The shadow offset.</value>
        public double ShadowOffset { get; set; }
        /// <summary>
        /// 外側光彩
        /// </summary>
        /// <value>The blur weight.</value>
        public double BlurWeight { get; set; }

        public DecoTextImageSize()
        {

        }
    }
}
