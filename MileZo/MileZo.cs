/*
 * Shared enumerations: the four sides named by Allow, and ImageType for image output formats.
 */
namespace MileZo
{
	//----------------------------------------
	public enum Allow
	{
		Left,
		Right,
		Top,
		Bottom,
	}
	//------------------------------------------------------------
	//画像出力形式です。
	public enum ImageType
	{
		Png,	//透過有り、最も高品質。[デフォ]
		Bmp,	//１ピクセル４バイトで非圧縮、とても大きい、とても高品質
		Jpg,	//透過無し、小さい、とても低品質
	}
}
