/*
 * Renders one character as a bitmap with an edge outline, an optional blurred glow behind it and
 * an optional blurred, offset drop shadow behind that. The Verify methods turn the project's
 * settings into usable parameters, returning null for a glow or shadow that is switched off or
 * fully transparent. GetImageSize derives the canvas size and the glyph origin from the text
 * metrics and those parameters. Create reuses that result so each layer is drawn on the same
 * canvas at the same origin. Each blurred layer is drawn as a silhouette by GetTextEditableBitmap
 * and softened by GaussianBlur before the layers are composited.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MileZo;
using System.Windows;


namespace Decorarin
{
	public class DecoTextGenerator
	{
		static int[] ox = { 1, 1, 1, 0,-1,-1,-1, 0 };
		static int[] oy = { 1, 0,-1,-1,-1, 0, 1, 1 };
		/// <summary>
		/// Builds the glyph's text layout in Japanese culture, left to right, at the project's size
		/// and color, then applies the weight as an OpenType weight value and the style converted
		/// from its string.
		/// </summary>
		private static FormattedText GetText(string ch, TextParam param)
		{
			var t = new Typeface(param.Font);

			var ret = new FormattedText(ch, System.Globalization.CultureInfo.GetCultureInfo("ja"), System.Windows.FlowDirection.LeftToRight,
				t, param.Size,
				new System.Windows.Media.SolidColorBrush(param.GetColor()));

			ret.SetFontWeight(FontWeight.FromOpenTypeWeight(param.Weight));
			ret.SetFontStyle(MileZo.Calc.StrToFontStyle(param.Style));

			return ret;
		}


		/// <summary>
		/// Splits text into the characters that get one image each. A surrogate pair, such as an
		/// emoji, stays one character.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<string> SplitChars(string text)
		{
			int i = 0;
			while (i < text.Length)
			{
				// IsSurrogatePair checks the characters at i and i + 1 and is false when i is the
				// last index, so a lone surrogate at the end still comes out as one character; for
				// example "a" followed by a surrogate pair yields two strings, of length 1 and 2.
				int n = char.IsSurrogatePair(text, i) ? 2 : 1;
				yield return text.Substring(i, n);
				i += n;
			}
		}

		/// <summary>
		/// potのnullを無しにする代理
		/// </summary>
		/// <param name="project"></param>
		/// <returns></returns>
		private static TextParam VerifyTextParam(Project project)
		{
			var param = project.TextParam;

			// A null Font is replaced on the project's TextParam before a Typeface is built from
			// it.
			if(param.Font == null)
			{
				param.Font = "";
			}
	
			return param;

		}

		private static BlurParam VerifyBlurParam(Project project)
		{
			var param = project.BlurParam;

			// A glow with zero weight or a fully transparent color draws nothing, so it is dropped
			// like one switched off with NoBlur; callers test for null to skip the glow layer.
			if(param.Weight == 0.0 || param.GetColor().A == 0)
			{
				param = null;
			}

			if(project.NoBlur)
			{
				param = null;
			}
			return param;

		}

		private static ShadowParam VerifyShadowParam(Project project)
		{
			var param = project.ShadowParam;

			// Only transparency and NoShadow disable the shadow; a zero shadow weight still yields
			// a shadow layer, which GaussianBlur then copies unblurred.
			if (param.GetColor().A == 0)
			{
				param = null;
			}

			if(project.NoShadow)
			{
				param = null;
			}

			return param;

		}


		
		/// <summary>
		/// 出力される画像のサイズを求める
		/// </summary>
		/// <param name="ch"></param>
		/// <param name="project"></param>
		/// <returns></returns>
		public static DecoTextImageSize GetImageSize(string ch, Project project)
		{
			//入力は必ずバリデートしておく
			//xxxParamはnullだとここで終わる
			var text_param = VerifyTextParam(project);
			var blur_param = VerifyBlurParam(project);
			var shadow_param = VerifyShadowParam(project);


			var text = GetText(ch, text_param);
			var edge_weight = text_param.GetEdgePixelWeight();

			// The ink width plus the full edge weight, half of the stroke on each side; the origin
			// below is moved in by half the weight so the left and top half of the stroke stays on
			// the canvas. For example an ink width of 100 with edge weight 4 gives width 104 and
			// offsets 2.
			var width = text.Width - text.OverhangTrailing + text.OverhangLeading + edge_weight;
			var height = text.Height;
			var offset_x = edge_weight / 2;//切り詰められる?
			var offset_y = edge_weight / 2;//切り詰められる?

			// Keeps the sizes from before glow and shadow, so the shadow reach is measured from
			// the bare glyph rather than added on top of the glow padding.
			var tw = width;
			var th = height;
			var toffset_x = offset_x;
			var toffset_y = offset_y;

			var blur_weight = 0.0;
			if(blur_param != null)
			{
				blur_weight = blur_param.GetBlurPixelWeight(text_param);
				// The glow adds its weight once to each dimension and shifts the origin by half of
				// it; continuing the example, blur weight 6 gives width 107, height 53 from 50,
				// and offsets 5.
				width += blur_weight * 2 / 2; //片側で持つならこれも高さだけでいい?
				height += blur_weight * 2 / 2; //片側で持つならこれも高さだけでいい?
				offset_x += blur_weight / 2;
				offset_y += blur_weight / 2;
			}

			var shadow_offset = 0.0;
			var shadow_weight = 0.0;
			if (shadow_param != null)
			{
				shadow_offset = shadow_param.GetShadowPixelOffset(text_param);
				shadow_weight = shadow_param.GetShadowPixelWeight(text_param);

				if (shadow_offset > 0.0)
				{
					// Max keeps whichever is larger, the glow padding or the shadow reach. The
					// shadow hangs off the glyph, which the glow has already moved in by half its
					// weight, so that half is added to the reach.
					var v = shadow_offset + (shadow_weight / 2.0);
					// Example: shadow offset 3 and weight 4 give v = 5, so width is max(107, 104 +
					// 3 + 5) = 112 and height max(53, 50 + 3 + 5) = 58, while the offsets stay 5.
					width = Math.Max(width, tw + blur_weight / 2 + v);
					height = Math.Max(height, th + blur_weight / 2 + v);
				}
				else
				{
					// When the shadow reach moves the origin, the glow still needs its half weight
					// on the right and bottom.
					var v = -shadow_offset + (shadow_weight / 2.0);
					width = Math.Max(width, tw + blur_weight / 2 + v);
					height = Math.Max(height, th + blur_weight / 2 + v);
					// Here the shadow reaches up and left, so the origin moves right and down;
					// offset -3 with weight 4 gives v = 5 and offsets max(5, 2 + 5) = 7.
					offset_x = Math.Max(offset_x, toffset_x + v);
					offset_y = Math.Max(offset_y, toffset_y + v);
				}
			}

			// The sizes are still fractional here; every bitmap built from them truncates width
			// and height to whole pixels.
			return new DecoTextImageSize()
			{
				Width = width,
				Height = height,
				OffsetX = offset_x,
				OffsetY = offset_y,
				BlurWeight = blur_weight,
				ShadowOffset = shadow_offset,
				ShadowWeight = shadow_weight,
				EdgeWeight = edge_weight,
			};
			
		}



		/// <summary>
		/// 文字の画像を生成する
		/// </summary>
		/// <param name="ch"></param>
		/// <param name="project"></param>
		/// <returns></returns>
		public static BitmapSource Create(string ch, Project project)
		{
			
			//入力は必ずバリデートしておく
			//xxxParamはnullだとここで終わる
			var text_param = VerifyTextParam(project);
			var blur_param = VerifyBlurParam(project);
			var shadow_param = VerifyShadowParam(project);

			var size = GetImageSize(ch, project);
			var width = size.Width;
			var height = size.Height;
			var offset_x = size.OffsetX;
			var offset_y = size.OffsetY;
			var blur_weight = size.BlurWeight;
			var shadow_offset = size.ShadowOffset;
			var shadow_weight = size.ShadowWeight;
			var edge_weight = size.EdgeWeight;


			var text = GetText(ch, text_param);


			//最初に影を出力
			BitmapSource shadow_image = null;
			if(shadow_param != null)
			{

				// The shadow silhouette is drawn at the glyph origin with the same edge stroke as
				// the text, and is shifted by the shadow offset only when composited.
				var bmp = GetTextEditableBitmap(offset_x, offset_y, edge_weight, shadow_param.GetColor(), text, (int)width, (int)height);

				
				// As for the glow, the blur radius is half the weight, the part GetImageSize
				// reserves around the shadow.
				bmp = GaussianBlur(bmp, (int)(shadow_weight) / 2, shadow_param.GetColor());
				
				shadow_image = bmp.GetBmp();

			}

			BitmapSource blur_image = null;
			if (blur_param != null)
			{
				
				text.SetForegroundBrush(new SolidColorBrush(blur_param.GetColor()));
				// The glow stroke is widened by half the blur weight and the blur radius is also
				// half the weight, so the glow spreads past the edge outline on every side.
				var bmp = GetTextEditableBitmap(offset_x, offset_y, edge_weight + blur_weight / 2, blur_param.GetColor(), text, (int)width, (int)height);

				
				bmp = GaussianBlur(bmp, (int)(blur_weight) / 2, blur_param.GetColor());
				blur_image = bmp.GetBmp();

			}


			// Layers are drawn back to front: shadow, then glow, then the glyph filled with the
			// text color and stroked with the edge color, so the text sits above both effects.
			var dv = new DrawingVisual();
			var dc = dv.RenderOpen();
			if(shadow_param != null)
			{
				// The full-size shadow image is moved diagonally by the same amount on both axes;
				// any part pushed past the canvas is cut off by the render target's size.
				dc.DrawImage(shadow_image, new Rect(shadow_offset,shadow_offset,width,height));
			}
			if(blur_param != null)
			{
				dc.DrawImage(blur_image, new Rect(0, 0, width, height));
			}
			var geo = text.BuildGeometry(new Point(offset_x,offset_y));
			var brush = new SolidColorBrush(text_param.GetColor());
			var pen = new Pen(new SolidColorBrush(text_param.GetEdgeColor()), edge_weight);

			dc.DrawGeometry(brush, pen, geo);



			dc.Close();

			var rw = (int)(width);
			var rh = (int)(height);
			// Rendered at 96 DPI so one device-independent unit is one pixel, matching the pixel
			// sizes computed above.
			var rtb = new RenderTargetBitmap(rw, rh, 96, 96, PixelFormats.Pbgra32);
			rtb.Render(dv);


			return rtb;			
		}

		
		/// <summary>
		/// 文字をEditableBitmapで書き出す
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="weight"></param>
		/// <param name="color"></param>
		/// <param name="text"></param>
		/// <param name="bmp_width"></param>
		/// <param name="bmp_height"></param>
		/// <returns></returns>
		private static EditableBitmap GetTextEditableBitmap(double x, double y,double weight, Color color, FormattedText text, int bmp_width, int bmp_height)
		{
			var dv = new DrawingVisual();
			var dc = dv.RenderOpen();

			

			// Filled and outlined in the same color, so the bitmap holds a solid silhouette grown
			// by half the stroke weight on each side; GaussianBlur reads only its alpha.
			var geo = text.BuildGeometry(new Point(x, y));
			var alpha_brush = new SolidColorBrush(color);//アルファを入れる時はこれを使う(上書きする)
			var alpha_pen = new Pen(new SolidColorBrush(color), weight);
			dc.DrawGeometry(alpha_brush, alpha_pen, geo);
			dc.Close();

			var rtb = new RenderTargetBitmap(bmp_width, bmp_height, 96, 96, PixelFormats.Pbgra32);
			rtb.Render(dv);

			return new EditableBitmap(rtb);
		}

		/// <summary>
		/// ガウスぼかし。ただしガウスの事は全く知らない適当に再現
		/// </summary>
		/// <param name="srcbmp"></param>
		/// <param name="n"></param>
		/// <param name="base_color"></param>
		/// <returns></returns>
		private static EditableBitmap GaussianBlur(EditableBitmap srcbmp, int n,Color base_color)
		{
			//重み
			//最終的な透明度を足すと1になる
			var t = new double[n * 2 + 1];
			var tot = 0.0;

			//外形線の太さと等しい大きさの灰色領域を作る
			//まずは単純にガウス関数
			for (var i = -n; i <= n; i++)
			{
				// The weight for distance i is e to the minus square root of |i|; for n = 1 that
				// is 0.368, 1, 0.368, which normalize to about 0.212, 0.576, 0.212. With n = 0 the
				// single weight is 1 and the blur copies the alpha unchanged.
				t[i + n] = 1.0 / (Math.Pow(Math.E, Math.Sqrt(Math.Sqrt(i * i))));
				tot += t[i + n];
				//これを下へホップながら混色していくだけで灰色領域ができる
			}
			for (var i = -n; i <= n; i++)
			{
				t[i + n] /= tot;
			}

			//ガウスぼかしを横方向に

			var bmp1 = new EditableBitmap((int)(srcbmp.Width), (int)(srcbmp.Height),PixelFormats.Pbgra32);
			bmp1.Lock();
			// Horizontal pass: each non-transparent source pixel scatters its alpha, scaled by the
			// weights, to the pixels within n columns of a fresh bitmap; targets past the left or
			// right edge are skipped, so that share of alpha is lost near the border.
			for (int x = 0; x < srcbmp.Width; x++)
			{
				for (int y = 0; y < srcbmp.Height; y++)
				{
					var a = srcbmp.GetA(x, y);
					if (a != 0)
					{
						for (int h = -n; h <= n; h++)
						{
							if (x + h < 0)
							{
								continue;
							}
							if (x + h >= bmp1.Width)
							{
								continue;
							}
							var b_a = bmp1.GetA(x + h, y);
							// Adds onto what earlier source pixels already gave this target, so
							// overlapping spreads accumulate.
							var n_a = (byte)(b_a + a * t[h + n]);

							bmp1.SetA(x + h, y, n_a);
						}
					}
				}
			}
			bmp1.UnLock();
			//ガウスぼかしを下方向に

			var bmp = new EditableBitmap((int)(srcbmp.Width), (int)(srcbmp.Height), PixelFormats.Pbgra32);
			bmp.Lock();
			for (int x = 0; x < srcbmp.Width; x++)
			{
				for (int y = 0; y < srcbmp.Height; y++)
				{
					// The vertical pass does the same down each column from the horizontal result,
					// so together the passes spread each pixel over a square of side 2n + 1.
					var a = bmp1.GetA(x, y);
					if (a != 0)
					{
						for (int h = -n; h <= n; h++)
						{
							if (y + h < 0)
							{
								continue;
							}
							if (y + h >= bmp.Height)
							{
								continue;
							}
							var b_a = bmp.GetA(x, y + h);
							var n_a = (byte)(b_a + (a * t[h + n]));

							bmp.SetA(x, y + h, n_a);
						}
					}
				}
			}
			bmp.UnLock();

			//base_colorに塗る
			bmp.Lock();
			// Only alpha was blurred; every pixel, transparent ones included, is rewritten with
			// base_color's red, green and blue and the blurred alpha.
			for (int x = 0; x < srcbmp.Width; x++)
			{
				for (int y = 0; y < srcbmp.Height; y++)
				{
					var na = bmp.GetA(x, y);
					bmp.SetPixel(x, y, Color.FromArgb(na, base_color.R, base_color.G, base_color.B));
				}
			}
			bmp.UnLock();
			return bmp;
		}
	}
}
