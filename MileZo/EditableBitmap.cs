/*
 * Wraps a WriteableBitmap for direct per-pixel access to its back buffer. Writes must be
 * bracketed: Lock opens the buffer and resets a bounding box, SetPixel and SetA write 32-bit words
 * and grow that box, and UnLock marks the box dirty and releases the buffer. Words are packed A,
 * R, G, B from high byte to low. For Pbgra32 the colour bytes are premultiplied on write and
 * divided back out on read.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MileZo
{
	//------------------------------------------------------------
	public class EditableBitmap
	{
		//------------------------------------------------------------
		WriteableBitmap _bmp;
		public double Width { get { return _bmp.Width; } }
		public double Height { get { return _bmp.Height; } }
		public int PixelWidth { get { return _bmp.PixelWidth; } }
		public int PixelHeight { get { return _bmp.PixelHeight; } }
		/// <summary>
		/// Bounding box of the pixels written since Lock, inclusive at both ends.
		/// </summary>
		int _edit_minx, _edit_miny;
		int _edit_maxx, _edit_maxy;
		/// <summary>
		/// True between Lock and UnLock; both setters throw InvalidOperationException otherwise.
		/// </summary>
		bool _is_lock;
		//------------------------------------------------------------
		public EditableBitmap(int width, int height)
		{
			_bmp = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
		}
		//------------------------------------------------------------
		public EditableBitmap(int width, int height, PixelFormat format)
		{
			// Pixel access uses 4 bytes per pixel, so the format must be 32 bits per pixel.
			_bmp = new WriteableBitmap(width, height, 96, 96, format, null);
		}			
		//------------------------------------------------------------
		public EditableBitmap(BitmapSource bmp)
		{
			_bmp = new WriteableBitmap(bmp);
		}
		//------------------------------------------------------------
		public void Blending(EditableBitmap bmp)
		{
			//効果を受ける下のビットマップ
			for (int x = 0; x < PixelWidth; x++)
			{
				// Needs an open Lock, and bmp must be at least this bitmap's pixel size.
				for (int y = 0; y < PixelHeight; y++)
				{
					var color1 = GetPixel(x, y);
					var color2 = bmp.GetPixel(x, y);

					// Fully transparent overlay pixels leave the pixel below unchanged.
					if (color2.A != 0)
					{
						//▶白以下が反映され、黒だと黒になる。透明だと反映されない。
						//▶つまりSetPixel画像を、黒で初期化して、白で書けば効果発生とする。
						//50%を足す場合は足す前に50%にしておくこと。
						double r = color2.R;
						double g = color2.G;
						double b = color2.B;

						//減らす前に合成前の色を保存しておくこと、順番変えちゃ駄目、最重要
						double r1 = color1.R * (color1.A / 255.0);
						double g1 = color1.G * (color1.A / 255.0);
						double b1 = color1.B * (color1.A / 255.0);
						// A base R of 200 at A 128 weighs in as about 100.4; adding an overlay R
						// of 100 gives 200, while a base of 250 at A 255 plus 100 clamps to 255.
						color1.R = (byte)Math.Min(255, r1 + r);
						color1.G = (byte)Math.Min(255, g1 + g);
						color1.B = (byte)Math.Min(255, b1 + b);
						color1.A = Math.Max(color2.A, color1.A);

						SetPixel(x, y, color1);
					}
				}
			}
		}
		//------------------------------------------------------------
		public BitmapSource GetBmp()
		{
			return _bmp;
		}
		//------------------------------------------------------------
		public void Lock()
		{
			_bmp.Lock();
			// Sentinels, so that the first written pixel sets both ends of the box.
			_edit_minx = int.MaxValue;
			_edit_miny = int.MaxValue;
			_edit_maxx = int.MinValue;
			_edit_maxy = int.MinValue;
			_is_lock = true;
		}
		//------------------------------------------------------------
		public void UnLock()
		{
			// The box is empty only while nothing was written since Lock; a single pixel or column
			// still gives a dirty rect.
			if (_edit_minx <= _edit_maxx)
			{
				// Inclusive bounds become a size: writes at columns 3 and 7 give a width of 5.
				int w = Math.Min(_edit_maxx - _edit_minx + 1, PixelWidth);
				int h = Math.Min(_edit_maxy - _edit_miny + 1, PixelHeight);
				_bmp.AddDirtyRect(new System.Windows.Int32Rect(_edit_minx, _edit_miny, w, h));
			}

			_bmp.Unlock();
			_is_lock = false;
		}
		//------------------------------------------------------------
		public unsafe void SetPixel(int x, int y, Color color)
		{
			if (!_is_lock)
			{
				//LockまたはUnlockしていないのでSetできない。
				throw new InvalidOperationException();
			}
			// Coordinates are not range checked; the word goes to BackBuffer + stride*y + 4*x, and
			// on a little-endian machine its bytes land as B, G, R, A.
			uint c = (uint)color.A << 24 | (uint)color.R << 16 | (uint)color.G << 8 | color.B; 
			if (_bmp.Format == PixelFormats.Pbgra32)
			{
				//半透明の色成分がおかしいので調整　例）半透明で赤の表現だと本来は (255, 0, 0, 128)を指定するが
				//白背景に対して、割合を指定して描画するので、本当は半透明、実態は白に対していい感じに混ぜた(255, 128, 128, 128)を指定する。
				// 例外として、透明に赤の表現だと本来は (0, 0, 0, 0)を指定するが
				//全背景は透明なのでR,G,Bにそういった情報を持たせてきちゃ駄目、逆にぶっ壊れる。
				byte r = (byte)(color.R / 255.0 * color.A);
				byte g = (byte)(color.G / 255.0 * color.A);
				byte b = (byte)(color.B / 255.0 * color.A);
				// Each colour byte is scaled by A/255, so R 255 at A 128 is stored as 128, and any
				// colour at A 0 is stored as 0.
				c = (uint)color.A << 24 | (uint)r << 16 | (uint)g << 8 | b; 
			}
			*(int*)(_bmp.BackBuffer + _bmp.BackBufferStride * y + x * 4) = (int)c;

			//編集位置を更新
			_edit_minx = Math.Min(x, _edit_minx);
			_edit_miny = Math.Min(y, _edit_miny);
			_edit_maxx = Math.Max(x, _edit_maxx);
			_edit_maxy = Math.Max(y, _edit_maxy);
		}
		//------------------------------------------------------------
		public unsafe void SetA(int x, int y, byte a)
		{
			if (!_is_lock)
			{
				//LockまたはUnlockしていないのでSetできない。
				throw new InvalidOperationException();
			}

			if (_bmp.Format == PixelFormats.Pbgra32)
			{
				// Premultiplied colour bytes must follow the alpha, so the colour is read back
				// unpremultiplied and written again with the new alpha.
				var color = GetPixel(x, y);
				color.A = a;
				SetPixel(x, y, color);
				return;
			}
			// Straight-alpha formats only swap the top byte of the stored word.
			uint col = GetByte(x, y);
			// Only the alpha byte changes.
			col = (col & 0x00ffffff) | (uint)a << 24;	//α値だけ差し替えて描画。
			*(int*)(_bmp.BackBuffer + _bmp.BackBufferStride * y + x * 4) = (int)col;

			//編集位置を更新
			_edit_minx = Math.Min(x, _edit_minx);
			_edit_miny = Math.Min(y, _edit_miny);
			_edit_maxx = Math.Max(x, _edit_maxx);
			_edit_maxy = Math.Max(y, _edit_maxy);
		}
		//------------------------------------------------------------
		public unsafe uint GetByte(int x, int y)
		{
			// Raw word at row y, column x, with no range or lock check.
			return *(uint*)(_bmp.BackBuffer + _bmp.BackBufferStride * y + x * 4);
		}
		//------------------------------------------------------------
		public System.Windows.Media.Color GetPixel(int x, int y)
		{
			uint col = GetByte(x, y);
			byte a = (byte)((col & 0xff000000) >> 24);
			// Bgra32 keeps R in the high colour byte and B in the low one.
			byte r = (byte)((col & 0x00ff0000) >> 16);
			byte g = (byte)((col & 0x0000ff00) >> 8);
			byte b = (byte)((col & 0x000000ff));

			//PBGRA32の文書に書いてあった計算方法を逆算して求める
			if (_bmp.Format == PixelFormats.Pbgra32 && a > 0)
			{
				// Skipped at alpha 0 to avoid dividing by zero. Truncation on write means a value
				// can read back differently: R 200 at A 3 stores 2 and reads back 170.
				r = (byte)(Math.Min(((double)r / a) * 255.0, 255));
				g = (byte)(Math.Min(((double)g / a) * 255.0, 255));
				b = (byte)(Math.Min(((double)b / a) * 255.0, 255));
			}

			return System.Windows.Media.Color.FromArgb(a, r, g, b);
		}
		//------------------------------------------------------------
		public byte GetA(int x, int y)
		{
			uint col = GetByte(x, y);
			return (byte)((col & 0xff000000) >> 24);
		}
		//------------------------------------------------------------
	}
}
