/*
 * Provides small 2D game pieces drawn with GDI+: bitmap sprites, a cursor menu, a two-digit
 * counter, a full-screen fade overlay, randomly speckled animated frames, and background music
 * through the Windows MCI string interface. Image copies its iin source rectangle into its iout
 * destination rectangle. Menu, Number and Kira move those rectangles before drawing. Music keeps
 * one static track under the alias "music", and Play must run before Replay has any effect.
 */
using System; //Random, IntPtr
using System.Text; //StringBuilder
using System.Windows.Forms; //Keys
using System.Drawing; //Color, SolidBrush, Bitmap, Graphics, Rectangle, GraphicsUnit


namespace Game{
class Key{
	public Keys code; //キーコードが入る
	public int state = 0; //0→未押下、1→今、押した(TYPE1)、2→一定時間後、押したまま(TYPE2)
	
	public Key(Keys code){this.code = code;}
}
class Image{
	public Bitmap bmp; //表示したい画像ファイルのBitmap
	public Rectangle iin; //画像の切り出し範囲 左上座標→(iin.X, iin.Y)、右下座標→(iin.X + iin.Width, iin.Y + iin.Height)
	public Rectangle iout = new Rectangle(0, 0, 640, 490); //画像を出力する位置、大きさ
	
	public Image(string file){
		//Bitmapのインスタンスを作成(ファイル名を指定)、dat/ファイル名.png を使う
		bmp = new Bitmap("dat/" + file + ".png");

		//画像の左上位置を(0, 0)、右下位置を(画像の幅, 画像の高さ)に指定
		iin = new Rectangle(0, 0, bmp.Width - 1, bmp.Height);
	}
	
	public Image(string file, Rectangle rec){
		//Bitmapのインスタンスを作成(ファイル名を指定)、dat/ファイル名.png を使う
		bmp = new Bitmap("dat/" + file + ".png");
		
		//画像の左上位置を(0, 0)、右下位置を(画像の幅, 画像の高さ)に指定
		iin = new Rectangle(0, 0, bmp.Width - 1, bmp.Height);
		
		//画像出力の初期化値
		iout = rec;
	}
	
	/// <summary>
	/// With no bitmap, Draw does nothing; Kira builds on this constructor and then supplies its own
	/// bitmap.
	/// </summary>
	public Image(){
		bmp = null;
		iin = new Rectangle(0, 0, 1, 1);
	}
	
	public virtual void Draw(Graphics g){
		if(bmp != null){
			//画像の切り出し情報をもとに、出力する画像、出力位置、大きさ、切り出し幅の基準をピクセルで指定、画像を出力する
			g.DrawImage(bmp, iout, iin, GraphicsUnit.Pixel);
		}
	}
}
class Menu:Image{
	private int length; //選択肢の数
	private int height; //選択肢ひとつの縦幅
	public int index = 0; //初期の選択は一番上にするので0
	private Image csr = new Image("cursor"); //dat/cursor.pngを使う
	
	/// <summary>
	/// Each option gets an equal slice of rec: with Height 300 and l 3, height is 100, and the
	/// 32-pixel cursor sits 20 pixels in, centred on the first slice at Y + 50 - 16.
	/// </summary>
	public Menu(string file, Rectangle rec, int l):base(file){
		iout = rec;
		height = rec.Height / l;
		csr.iout = new Rectangle(rec.X + 20, rec.Y + height / 2 - 16, 16, 32);
		length = l;
	}
	
	/// <summary>
	/// The cursor moves back by the old index before index is cleared, so it lands on the first
	/// row.
	/// </summary>
	public void Init(){
		csr.iout.Y -= index * height;
		index = 0;
	}
	
	public void Next(){
		// Wrapping from the last option moves the cursor up by index rows instead of down one row.
		if(index == length - 1){
			csr.iout.Y -= index * height;
			index = 0;
		}else{
			csr.iout.Y += height;
			index++;
		}
	}

	public void Back(){
		// Wrapping from the first option moves the cursor down to the last row.
		if(index == 0){
			csr.iout.Y += (length - 1) * height;
			index = length - 1;
		}else{
			csr.iout.Y -= height;
			index--;
		}
	}

	public override void Draw(Graphics g){
		if(bmp != null){
			//画像の切り出し情報をもとに、出力する画像、出力位置、大きさ、切り出し幅の基準をピクセルで指定、画像を出力する
			g.DrawImage(bmp, iout, iin, GraphicsUnit.Pixel);
			csr.Draw(g);
		}
	}
}
class Number:Image{
	public int num;
	private int X1;
	private int X2;
	private Rectangle iout2;
	private Rectangle iin2;
	
	public Number(string file, Rectangle rec, int d):base(file){
		// Splits rec into two digit slots around a gap d: with Width 100 and d 10, w is 45, a lone
		// digit is centred at X+27, and a ones digit sits at X+55.
		int w = (rec.Width - d) / 2;
		X1 = rec.X + (rec.Width - w) / 2;
		X2 = rec.X + w + d; 
		
		// The strip holds glyphs 0 to 9 side by side; iin.Width starts at bmp.Width-1, so a
		// 200-pixel strip gives 199/10+1 = 20.
		iin.Width = iin.Width / 10 + 1;
		iin2 = new Rectangle(0, 0, iin.Width, iin.Height);

		iout = new Rectangle(X1, rec.Y, w, rec.Height);
		iout2 = new Rectangle(rec.X, rec.Y, w, rec.Height);
	}
	
	/// <summary>
	/// Only 0 to 99 map to glyphs; a one-digit value is centred, and a two-digit value puts its
	/// tens in the left slot.
	/// </summary>
	public void Set(int n){
		num = n;
		if(num <= 9){
			iin.X = iin.Width * num; //数値の下一桁
			iout.X = X1;
		}else{
			iin.X = iin.Width * (num % 10); //数値の下一桁
			iin2.X = iin.Width * (num / 10); //数値の二桁目
			iout.X = X2;
		}
	}
	
	public override void Draw(Graphics g){
		if(bmp != null){
			g.DrawImage(bmp, iout, iin, GraphicsUnit.Pixel);
			if(num >= 10)g.DrawImage(bmp, iout2, iin2, GraphicsUnit.Pixel); //数値が2桁なら
		}
	}
}
class BlackCurtain{
	public int alpha;
	public Color color = Color.Black;
	private SolidBrush brush = new SolidBrush(Color.Black);
	
	/// <summary>
	/// Both Set and Fade dispose the old brush and build a new one, so a changed color shows only
	/// after one of them runs.
	/// </summary>
	public void Set(int a){
		alpha = a;
		brush.Dispose();
		brush = new SolidBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
	}
	
	public void Fade(int f){
		// Clamped to 0–255: alpha 250 with f 10 gives 255.
		alpha += f;
		if(alpha > 255)alpha = 255;
		if(alpha < 0)alpha = 0;
		brush.Dispose();
		brush = new SolidBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
	}
	
	public void Draw(Graphics g){
		g.FillRectangle(brush, 0, 0, 640, 480);
	}
}
class Kira:Image{
	private int spd;
	private int frm;

	public Kira(Rectangle rec, int pic, int s, int f){
		// Frames are stacked vertically at 1/pic scale: rec 640x480, pic 2 and f 4 give a 320x960
		// bitmap whose 320x240 frames are stretched back to rec.
		bmp = new Bitmap(rec.Width / pic, rec.Height / pic * f);
		spd = s;
		frm = f;
		iin = new Rectangle(0, 0, bmp.Width, bmp.Height / f);
		iout = rec;
	}
	
	public Kira(int w, int h, int s, int f){
		bmp = new Bitmap(w, h * f);
		spd = s;
		frm = f;
		iin = new Rectangle(0, 0, w, h);
	}

	public void Make(Color c, double d){
		Random r = new Random();
		// d is dot density over the whole stacked bitmap, so each frame gets different random
		// dots.
		int num = (int)(bmp.Width * bmp.Height * d);
		Graphics g = Graphics.FromImage(bmp);
		for(int t = 0;t < num;t++)g.FillRectangle(new SolidBrush(c), r.Next(bmp.Width), r.Next(bmp.Height), 1, 1);
		g.Dispose();
	}
	
	public void Draw(Graphics g, int cnt){
		// The frame steps every spd counts: with spd 5, frm 4 and cnt 35, the frame is 7 % 4 = 3.
		if(cnt % spd == 0)iin.Y = iin.Height * ((cnt / spd) % frm);
		g.DrawImage(bmp, iout, iin, GraphicsUnit.Pixel);
	}
}
public class Music{
	[System.Runtime.InteropServices.DllImport("winmm.dll")]
	private static extern int mciSendString(string command, StringBuilder buffer, int bufferSize, IntPtr hwndCallback);
	
	private static bool Playing;
	
	public static void Play(string file){
		// The alias is closed first, so another track can open under it. If the open fails, Playing
		// stays false so Replay does nothing.
		mciSendString("close music", null, 0, IntPtr.Zero);
		if(mciSendString("open \"dat/" + file + "\" alias music",null, 0, IntPtr.Zero) != 0)return;
		mciSendString("play music", null, 0, IntPtr.Zero);
		Playing = true;
	}
	
	/// <summary>
	/// Restarts a finished track from the start, so calling it repeatedly keeps the music looping.
	/// </summary>
	public static void Replay(){
		if(Playing){
			var status = new StringBuilder(255);
			mciSendString("status music mode", status, 255, IntPtr.Zero);
			if(status.ToString() == "stopped")mciSendString("play music from 0", null, 0, IntPtr.Zero);
		}
	}
}
}
