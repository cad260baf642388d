/*
 * Implements an HSV colour picker whose bound value is the Color dependency property, a colour
 * string that Calc parses and formats. Hue, saturation, value and alpha are not kept in fields but
 * read back from marker positions: a bar for hue, an ellipse in the saturation/value square and a
 * bar for alpha. Mouse drags move markers and push the result into Color, the number boxes feed
 * Color through an RGB path or an HSV path, and an outside change to Color moves the markers
 * through OnPropertyChanged. Two flags, _update_control_lock and _update_rgb_lock, break the
 * feedback loops between these paths.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MileZo
{
	/// <summary>
	/// ColorSelector.xaml の相互作用ロジック
	/// </summary>
	public partial class ColorSelector : UserControl
	{
		/// <summary>
		/// Set while a marker drag runs or while UpdateControl writes Color itself, so that
		/// OnPropertyChanged does not move the markers back from the round-tripped colour string.
		/// </summary>
		private bool _update_control_lock;
		/// <summary>
		/// Set only during UpdateFromNumboxHSV, making UpdateControl and UpdateNumbox derive the
		/// colour from marker positions instead of from the Color string.
		/// </summary>
		private bool _update_rgb_lock;

		//------------------------------------------------------------
		public event EventHandler ColorChanged;
		//------------------------------------------------------------
		public static readonly DependencyProperty ColorProperty =
		DependencyProperty.Register(
		"Color",
		typeof(string),
		typeof(ColorSelector),
		new FrameworkPropertyMetadata("#FFFF0000") { BindsTwoWayByDefault = true });
		//------------------------------------------------------------

		//------------------------------------------------------------
		public string Color
		{
			get { return GetValue(ColorProperty) as string; }
			set { SetValue(ColorProperty, value); }
		}
		//------------------------------------------------------------
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// The base handling runs for every property; only the marker update below is skipped
			// while the lock is held.
			base.OnPropertyChanged(e);
			if (_update_control_lock) return;

			// An outside Color change parses the string, places all markers, then rewrites every
			// number box from it.
			if (e.Property.Name == "Color")
			{
				UpdateControl();
				UpdateNumbox();
			}
		}
		//------------------------------------------------------------
		//色相です。0～360℃
		public double Hue
		{
			// Derived from the marker's top edge plus its 2-pixel offset over the usable track
			// length; with ActualHeight 255 and top 125 this gives (125+2)/254*360 = 180, capped
			// at 360.
			get { return Math.Min(360, (rectangleHue.Margin.Top + 2) / (imageHue.ActualHeight - 1) * 360); }
			set
			{
				var m = rectangleHue.Margin;
				// Inverse of the getter: 180 degrees on a 255-high track gives 180*254/360-2 =
				// 125. This depends on ActualHeight, which is zero until layout has run.
				rectangleHue.Margin = new Thickness(m.Left, value * (imageHue.ActualHeight - 1) / 360 - 2, m.Right, m.Bottom);
			}
		}
		//------------------------------------------------------------
		//彩度です。0～1。
		public double Saturation
		{
			// The ellipse centre sits 6 pixels inside its margin, with the top of the square at 1
			// and the bottom at 0, so a centre at 127 on a 255-high square gives 1-127/254 = 0.5.
			get { return 1.0 - (ellipseColor.Margin.Top + 6) / (imageRect.ActualHeight - 1); }
			set
			{
				// Clamped to 0..1 so the ellipse stays on the square.
				double d = Math.Max(0.0, Math.Min(1.0, value));
				var m = ellipseColor.Margin;
				ellipseColor.Margin = new Thickness(m.Left, -d * (imageRect.ActualHeight - 1) + (imageRect.ActualHeight - 1) - 6, m.Right, m.Bottom);
			}
		}
		//------------------------------------------------------------
		//明度です。0～1。
		public double Value
		{
			// Horizontal centre over the usable width: the left edge gives 0 and the right edge
			// gives 1.
			get { return (ellipseColor.Margin.Left + 6) / (imageRect.ActualWidth - 1); }
			set
			{
				double d = Math.Max(0.0, Math.Min(1.0, value));
				var m = ellipseColor.Margin;
				ellipseColor.Margin = new Thickness(d * (imageRect.ActualWidth - 1) - 6, m.Top, m.Right, m.Bottom);
			}
		}
		//------------------------------------------------------------
		//α値です。0～1。
		public double Alpha
		{
			// Like Saturation but with the 2-pixel bar offset: the top of the bar is opaque and
			// the bottom transparent.
			get { return 1 - (rectangleAlpha.Margin.Top + 2) / (imageAlpha.ActualHeight - 1); }
			set
			{
				var m = rectangleAlpha.Margin;
				// Unlike Saturation and Value, the input is not clamped here.
				rectangleAlpha.Margin = new Thickness(m.Left, -(imageAlpha.ActualHeight - 1) * value + (imageAlpha.ActualHeight - 1) - 2, m.Right, m.Bottom);
			}
		}
		//------------------------------------------------------------
		public ColorSelector()
		{
			InitializeComponent();

			// The square starts at hue 0 and the alpha strip starts red; UpdateControl redraws
			// both for the actual Color once layout is done.
			imageRect.Source = GetColorRect(255, 255, 0);
			imageHue.Source = GetHueRect(10, 255);
			imageAlpha.Source = GetAlphaRect(10, 255, Colors.Red);
			imageResultBack.Source = Calc.GetAlphaBackImage((int)imageResultBack.Width, (int)imageResultBack.Height, 11);

			// Work that reads ActualWidth or ActualHeight is deferred to Loaded priority, because
			// the marker getters and setters scale by those sizes and they are zero before the
			// first layout pass.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// The checker background behind the alpha strip spans the control height minus the
				// strip's bottom margin.
				imageAlphaBack.Source = Calc.GetAlphaBackImage((int)imageAlpha.Width, (int)(ActualHeight - imageAlpha.Margin.Bottom), 11);
				UpdateControl();
				UpdateResult();
				UpdateNumbox();

			}), System.Windows.Threading.DispatcherPriority.Loaded);
		}
		//------------------------------------------------------------
		private void UpdateControl()
		{
			// Normal path: Color is the source, and the markers are set from it.
			if (!_update_rgb_lock)
			{
				//カレットのColorを値として色を更新
				var color = Calc.StrToColor(Color);
				var hsv = Calc.RgbToHsv(color);
				Hue = hsv.H;
				Saturation = hsv.S;
				Value = hsv.V;
				Alpha = hsv.A / 255.0;
			}
			else
			{
				//HSVの値からColorを更新し、カレットのColorを自分に通知する。
				var color = Calc.HsvToRgb((byte)(Alpha * 255), Hue, Saturation, Value);
				// The lock keeps this Color write from re-entering OnPropertyChanged, which would
				// call this method again.
				_update_control_lock = true;
				Color = Calc.ColorToStr(color);
				_update_control_lock = false;
				// Alpha is set back from the converted byte, so the bar marker lands on the
				// position for the rounded value.
				Alpha = color.A / 255.0;
			}

			//共通
			UpdateResult();
			UpdateAlphaRect();
			// Hue is read back from the marker, so this has to run after the markers are placed
			// above.
			imageRect.Source = GetColorRect(255, 255, Hue);	//ここに書いてるのちょっと無駄だけど。

			// UpdateNumbox raises this too, so one outside Color change fires it twice.
			if (ColorChanged != null) ColorChanged(this, EventArgs.Empty);

		}
		//------------------------------------------------------------
		private void UpdateNumbox()
		{
			// H shows in whole degrees, and S and V are scaled to 0..255, so a saturation of 0.5
			// shows as 127 after truncation.
			if (!_update_rgb_lock)
			{
				var color = Calc.StrToColor(Color);
				var h = Calc.RgbToHsv(color);
				NumBoxH.Num = (int)h.H;
				NumBoxS.Num = (int)(h.S * 255);
				NumBoxV.Num = (int)(h.V * 255);
				numBoxA.Num = color.A;
				NumBoxR.Num = color.R;
				NumBoxG.Num = color.G;
				NumBoxB.Num = color.B;
			}
			else
			{
				// HSV path: R, G, B, H, S and V are reset from the markers, and the alpha box is
				// left as typed.
				var color = Calc.HsvToRgb((byte)(Alpha * 255), Hue, Saturation, Value);
				NumBoxR.Num = color.R;
				NumBoxG.Num = color.G;
				NumBoxB.Num = color.B;
				NumBoxH.Num = (int)Hue;
				NumBoxS.Num = (int)(Saturation * 255);
				NumBoxV.Num = (int)(Value * 255);
			}

			if (ColorChanged != null) ColorChanged(this, EventArgs.Empty);
		}
		//------------------------------------------------------------
		private void UpdateColorProperty()
		{
			// SetCurrentValue changes the value without replacing a binding on Color; during drags
			// the lock makes OnPropertyChanged skip its marker and box updates.
			SetCurrentValue(ColorProperty, Calc.ColorToStr(GetColor()));
		}
		//------------------------------------------------------------
		private Color GetColor()
		{
			// Alpha 0..1 becomes a byte by truncation, so 0.999 gives 254.
			return Calc.HsvToRgb((byte)(Alpha * 255), Hue, Saturation, Value);
		}
		//------------------------------------------------------------
		private void UpdateResult()
		{
			rectangleResult.Fill = new SolidColorBrush(GetColor());
		}
		//------------------------------------------------------------
		private void UpdateAlphaRect()
		{
			// GetAlphaRect uses only R, G and B of this colour.
			imageAlpha.Source = GetAlphaRect(10, 255, GetColor());
		}
		//------------------------------------------------------------
		private BitmapSource GetColorRect(int width, int height, double hue)
		{
			// 360 wraps to 0.
			if (hue >= 360) hue -= 360;

			var bmp = new EditableBitmap(width, height);
			bmp.Lock();
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					// x/width goes in the argument slot that GetColor fills from Value, and the
					// inverted row goes in the slot it fills from Saturation, matching the ellipse
					// mapping.
					double s = (double)x / width;
					double v = 1 - (double)y / height;
					var color = Calc.HsvToRgb(255, hue, v, s);
					bmp.SetPixel(x, y, color);
				}
			}
			bmp.UnLock();
			return bmp.GetBmp();
		}
		//------------------------------------------------------------
		private BitmapSource GetHueRect(int width, int height)
		{
			var bmp = new EditableBitmap(width, height);
			bmp.Lock();
			for (int y = 0; y < height; y++)
			{
				// Row y gets hue y/height*360; on 255 rows the last row is about 358.6, so 360
				// itself is never drawn.
				double h = (double)y / height * 360;
				var color = Calc.HsvToRgb(255, h, 1, 1);
				for (int x = 0; x < width; x++)
				{
					bmp.SetPixel(x, y, color);
				}
			}
			bmp.UnLock();
			return bmp.GetBmp();
		}
		//------------------------------------------------------------
		private BitmapSource GetAlphaRect(int width, int height, Color color)
		{
			var bmp = new EditableBitmap(width, height);
			bmp.Lock();
			for (int y = 0; y < height; y++)
			{
				// Row 0 is opaque; the last of 255 rows gets (1-254/255)*255 = 1, never fully 0.
				double a = 1 - (double)y / height;
				var color2 = System.Windows.Media.Color.FromArgb((byte)(a * 255), color.R, color.G, color.B);
				for (int x = 0; x < width; x++)
				{
					bmp.SetPixel(x, y, color2);
				}
			}
			bmp.UnLock();
			return bmp.GetBmp();
		}
		//------------------------------------------------------------
		private void imageHue_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Holding the lock for the whole drag stops property echoes from moving the marker
			// back. It is cleared on button up, which mouse capture makes arrive, or when the
			// capture is lost first.
			_update_control_lock = true;
			imageHue.CaptureMouse();
			UpdateH(e.GetPosition(imageHue));
		}
		//------------------------------------------------------------
		protected override void OnLostMouseCapture(MouseEventArgs e)
		{
			base.OnLostMouseCapture(e);
			_update_control_lock = false;
		}
		//------------------------------------------------------------
		private void imageHue_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_update_control_lock = false;
			imageHue.ReleaseMouseCapture();
		}
		//------------------------------------------------------------
		private void imageHue_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				UpdateH(e.GetPosition(imageHue));
			}
		}
		//------------------------------------------------------------
		private void imageRect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Same drag protocol as the hue bar, applied to the saturation/value square.
			_update_control_lock = true;
			imageRect.CaptureMouse();
			UpdateSV(e.GetPosition(imageRect));
		}
		//------------------------------------------------------------
		private void imageRect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_update_control_lock = false;
			imageRect.ReleaseMouseCapture();
		}
		//------------------------------------------------------------
		private void imageRect_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				UpdateSV(e.GetPosition(imageRect));
			}
		}
		//------------------------------------------------------------
		private void imageAlpha_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Same drag protocol for the alpha bar.
			_update_control_lock = true;
			imageAlpha.CaptureMouse();
			UpdateAlpha(e.GetPosition(imageAlpha));
		}
		//------------------------------------------------------------
		private void imageAlpha_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_update_control_lock = false;
			imageAlpha.ReleaseMouseCapture();
		}
		//------------------------------------------------------------
		private void imageAlpha_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				UpdateAlpha(e.GetPosition(imageAlpha));
			}
		}
		//------------------------------------------------------------
		private void UpdateH(Point pt)
		{
			// Clamped to the track, so dragging past either end holds the marker at the first or
			// last pixel row.
			double y = Math.Max(0, Math.Min(imageHue.ActualHeight - 1, pt.Y));
			var m = rectangleHue.Margin;
			// The -2 matches the +2 in the Hue getter.
			rectangleHue.Margin = new Thickness(m.Left, -2 + y, m.Right, m.Bottom);
			// A new hue changes every pixel of the square, so it is redrawn before the preview
			// reads the colour.
			imageRect.Source = GetColorRect(255, 255, Hue);

			UpdateResult();
			UpdateAlphaRect();
			UpdateColorProperty();
			// Called directly because the drag lock makes OnPropertyChanged skip its own
			// UpdateNumbox call.
			UpdateNumbox();
		}
		//------------------------------------------------------------
		private void UpdateSV(Point pt)
		{
			double x = Math.Max(0, Math.Min(imageRect.ActualWidth - 1, pt.X));
			double y = Math.Max(0, Math.Min(imageRect.ActualHeight - 1, pt.Y));
			var m = ellipseColor.Margin;
			// The -6 offsets match the +6 in the Saturation and Value getters, which centres the
			// ellipse on the pointer.
			ellipseColor.Margin = new Thickness(x - 6, y - 6, m.Right, m.Bottom);

			UpdateResult();
			UpdateAlphaRect();
			UpdateColorProperty();
			UpdateNumbox();
		}
		//------------------------------------------------------------
		private void UpdateAlpha(Point pt)
		{
			double y = Math.Max(0, Math.Min(imageHue.ActualHeight - 1, pt.Y));
			var m = rectangleAlpha.Margin;
			rectangleAlpha.Margin = new Thickness(m.Left, -2 + y, m.Right, m.Bottom);

			// The alpha strip is not redrawn, because only R, G and B feed it.
			UpdateResult();
			UpdateColorProperty();
			UpdateNumbox();
		}
		//------------------------------------------------------------
		private void UpdateFromNumboxRGB()
		{
			// Byte casts wrap values outside 0..255, so 256 becomes 0.
			var color = System.Windows.Media.Color.FromArgb((byte)numBoxA.Num, (byte)NumBoxR.Num, (byte)NumBoxG.Num, (byte)NumBoxB.Num);
			// No lock is held, so this also runs OnPropertyChanged, which repositions the markers
			// and refreshes the boxes before UpdateControl runs again.
			SetCurrentValue(ColorProperty, Calc.ColorToStr(color));
			UpdateControl();
		}
		//------------------------------------------------------------
		private void UpdateFromNumboxHSV()
		{
			//同値割り当てループ阻止
			_update_rgb_lock = true;
			var hsv = new HsvColor((byte)numBoxA.Num, NumBoxH.Num, NumBoxS.Num, NumBoxV.Num);
			// Hue is taken in degrees as typed, while S and V arrive as 0..255 and are scaled to
			// 0..1.
			Hue = NumBoxH.Num;
			Saturation = NumBoxS.Num / 255.0;
			Value = NumBoxV.Num / 255.0;
			var color = Calc.HsvToRgb(hsv);
			// With _update_rgb_lock set, the OnPropertyChanged this triggers takes the
			// marker-based branches, so the typed H, S and V are not replaced by values recomputed
			// from the RGB string.
			SetCurrentValue(ColorProperty, Calc.ColorToStr(color));
			UpdateControl();
			_update_rgb_lock = false;
		}
		//------------------------------------------------------------
		private void NumBoxR_NumChanged(object sender, NumChangeEventArgs<int> e)
		{
			// The R, G, B and A boxes route through the RGB path, and H, S and V route through the
			// HSV path.
			UpdateFromNumboxRGB();
		}
		//------------------------------------------------------------
		private void NumBoxG_NumChanged(object sender, NumChangeEventArgs<int> e)
		{
			UpdateFromNumboxRGB();
		}
		//------------------------------------------------------------
		private void NumBoxB_NumChanged(object sender, NumChangeEventArgs<int> e)
		{
			UpdateFromNumboxRGB();
		}
		//------------------------------------------------------------
		private void NumBoxH_NumChanged(object sender, NumChangeEventArgs<int> e)
		{
			UpdateFromNumboxHSV();
		}
		//------------------------------------------------------------
		private void NumBoxS_NumChanged(object sender, NumChangeEventArgs<int> e)
		{
			UpdateFromNumboxHSV();
		}
		//------------------------------------------------------------
		private void NumBoxV_NumChanged(object sender, NumChangeEventArgs<int> e)
		{
			UpdateFromNumboxHSV();
		}
		//------------------------------------------------------------
		private void numBoxA_NumChanged(object sender, NumChangeEventArgs<int> e)
		{
			UpdateFromNumboxRGB();
		}
	}
}
