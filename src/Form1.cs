/*
 * Runs a 640x480 Windows Forms game in which the player walks a four-dimensional maze of size^4
 * cells, seen two axes at a time. The constructor loads the story texts and images and starts a
 * timer. Each Tick advances a state machine held in gamestate and then invalidates the form, and
 * OnPaint draws whatever that state shows. Key events only write Key.state flags, which Tick
 * reads. MakeMaze runs on a worker task started by CallMakeMaze and clears maze_making when done,
 * which the loading state polls; cells are indexed as base-size numbers through GetPoint, SetPoint
 * and AddPoint.
 */
using System;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Game
{
public class Form1 : Forms.Form
{
	Forms.Timer timer;
	System.ComponentModel.IContainer components;
	/* gamestate 0:wait for key, 1:walk before, 2:switch maze, 3:walk after,
		4:start curtain, 5:goal spot, 6:next curtain, 10:goal curtain,
		50:goal story, 100:title(before), 101:title(load), 102:title(next),
		110:loading */
	Image bg = new Image("title", new Drawing.Rectangle(0, 0, 640, 490)),
			me = new Image("me"), moon = new Image("moon"),
			road = new Image("road");
	Image resize = new Image("size", new Drawing.Rectangle(40, 26, 180, 48));
	/// <summary>
	/// imaze is the maze plane now on screen and nmaze the plane sliding in during a turn; each is
	/// a bitmap drawn by DrawMaze.
	/// </summary>
	Image imaze = new Image(), nmaze = new Image();
	Image[] board = new Image[4];
	Image loading = new Image("loading", new Drawing.Rectangle(600, 440, 32, 32));
	Image marker = new Image("mark"), per = new Image("per",
		new Drawing.Rectangle(580, 460, 16, 16));
	Kira kira_title = new Kira(new Drawing.Rectangle(0, 0, 640, 480), 6, 10, 4),
			kira_end = new Kira(16, 32, 4, 4);
	Kira[] kira_board = new Kira[4];
	Drawing.Rectangle rect_bg = new Drawing.Rectangle(0, 0, 640, 480);
	BlackCurtain title_effect = new BlackCurtain(), curtain = new BlackCurtain();
	Drawing.SolidBrush title_brush =
		new Drawing.SolidBrush(Drawing.Color.FromArgb(40, 30, 60));
	Number snum = new Number("number", new Drawing.Rectangle(90, 24, 80, 56), 1),
			wnum = new Number("num_wait",
				new Drawing.Rectangle(560, 460, 16, 16), -4);
	System.Media.SoundPlayer splayerA = null, splayerB = null;
	Random rnd;
	string[] scenario = new string[4];
	/// <summary>
	/// pic and blank2 are derived from rsize in MakeMaze; blank2 is the inset of a cell's contents
	/// from its grid lines.
	/// </summary>
	int blank2, pic, gamestate = 100;
	Drawing.SolidBrush guide_rec;
	/// <summary>
	/// Key.state is 0 when released, 1 when freshly pressed, 2 when held and already handled once,
	/// and 3 when used up and ignored until released.
	/// </summary>
	Key[] key = new Key[11];
	int cnt = 0;
	/// <summary>
	/// dis_left is the axis (0-3) drawn horizontally and dis_up the axis drawn vertically; the code
	/// keeps them different, and the other two axes stay fixed at the player's coordinates.
	/// </summary>
	int dis_left = 0, dis_up = 2;
	/// <summary>
	/// dis is a direction: 0 left, 1 right, 2 up, 3 down, with even values negative along an axis.
	/// story counts finished chapters (0-4), and size is the maze edge length.
	/// </summary>
	int dis, story, size;
	int GOAL_DIS = 5;
	double BLANK = 0.15;
	int WALK = 8, SWITCH_LEN = 140, SWITCH_SPD = 150;
	/// <summary>
	/// wall[p*4+d] is true when cell p is closed on its positive side along axis d.
	/// </summary>
	bool[] wall;
	/// <summary>
	/// place and goal are cell indices, turn is the turn key pressed (0-4), and rsize is the pixel
	/// width of one drawn cell.
	/// </summary>
	int place, goal, turn, rsize;
	/// <summary>
	/// mark holds a per-cell player mark: 0 none, 1 set with Shift, 2 set with Enter.
	/// </summary>
	int[] mark;
	Menu titlemenu = new Menu("titlemenu", new Drawing.Rectangle(350, 280, 260, 180), 2),
			endmenu = new Menu("endmenu", new Drawing.Rectangle(230, 192, 260, 180), 2),
			yesno = new Menu("yesno", new Drawing.Rectangle(230, 192, 260, 180), 2);
	/// <summary>
	/// wait counts cells reached while MakeMaze builds the maze, feeding the loading percentage.
	/// </summary>
	int wait;
	bool maze_making = false;
	System.Threading.Tasks.Task task;
	public Form1()
	{
		Text = "4maze";
		ClientSize = new Drawing.Size(640, 480);
		FormBorderStyle = Forms.FormBorderStyle.FixedSingle;
		MaximizeBox = false;

		rnd = new Random(19871130);
		// After an 8-byte header of four big-endian 16-bit lengths, every byte has the next value
		// of a fixed-seed Random subtracted from it, so the file must be read with this exact seed
		// and call order.
		byte[] b = System.IO.File.ReadAllBytes("dat/data.dat");
		for (int n = 8; n < b.Length; n++)
		{
			b[n] -= (byte)rnd.Next(256);
		}
		int i = 8;
		for (int n = 0; n < 4; n++)
		{
			// Each of the four header lengths cuts the next slice of the byte array, which is
			// decoded as a Shift_JIS string.
			int length = b[n * 2] * 256 + b[n * 2 + 1];
			byte[] cutfile = new byte[length];
			Array.Copy(b, i, cutfile, 0, length);
			scenario[n] = System.Text.Encoding.GetEncoding("shift_jis").
				GetString(cutfile);
			i += length;
		}

		// Reseeded from the clock so that mazes differ between runs.
		rnd = new Random();
		story = 4;
		// story becomes the count of consecutive story1.txt to story4.txt files already present,
		// so a run resumes after the last chapter written.
		for (int n = 0; n < 4; n++)
		{
			if (!System.IO.File.Exists("story" + (n + 1) + ".txt"))
			{
				story = n; break;
			}
		}

		SetStyle(Forms.ControlStyles.DoubleBuffer, true);
		SetStyle(Forms.ControlStyles.UserPaint, true);
		SetStyle(Forms.ControlStyles.AllPaintingInWmPaint, true);
		components = new System.ComponentModel.Container();
		timer = new Forms.Timer(components);
		timer.Interval = 30;
		timer.Tick += new EventHandler(Tick);
		key[0] = new Key(Forms.Keys.Left);
		key[1] = new Key(Forms.Keys.Right);
		key[2] = new Key(Forms.Keys.Up);
		key[3] = new Key(Forms.Keys.Down);
		key[4] = new Key(Forms.Keys.A);
		key[5] = new Key(Forms.Keys.D);
		key[6] = new Key(Forms.Keys.W);
		key[7] = new Key(Forms.Keys.S);
		key[8] = new Key(Forms.Keys.C);
		key[9] = new Key(Forms.Keys.Enter);
		key[10] = new Key(Forms.Keys.ShiftKey);

		Drawing.Bitmap bo = new Drawing.Bitmap("dat/board.png");
		for (i = 0; i < 4; i++)
		{
			board[i] = new Image();
			board[i].bmp = bo;
		}
		board[0].iout = new Drawing.Rectangle(10, 216, 120, 48);
		board[1].iout = new Drawing.Rectangle(505, 216, 120, 48);
		board[2].iout = new Drawing.Rectangle(260, 6, 120, 48);
		board[3].iout = new Drawing.Rectangle(260, 424, 120, 48);
		for (i = 0; i < 4; i++)
		{
			// The board sheet holds eight 24-pixel rows, two per axis; TurnLeft and TurnUp move
			// iin.Y to choose them.
			board[i].iin = new Drawing.Rectangle(0, 0, bo.Width, bo.Height / 8);
			kira_board[i] = new Kira(board[i].iout, 3, 4, 4);
			kira_board[i].Make(Drawing.Color.FromArgb(180, 120, 180), 0.002);
		}

		title_effect.color = Drawing.Color.FromArgb(20, 10, 60);
		kira_title.Make(Drawing.Color.FromArgb(255, 255, 255), 0.0003);
		snum.Set(4);
		Title();
		kira_end.Make(Drawing.Color.White, 0.05);
		// The loading sheet has four 32-pixel frames and the marker sheet two 16-pixel marks, so
		// iin is narrowed to one frame.
		loading.iin.Width /= 4;
		marker.iin.Width /= 2;
		timer.Start();
	}

	protected override void OnKeyDown(Forms.KeyEventArgs e)
	{
		// A key that is still held resends KeyDown, which sets state 2 back to 1 as a repeat,
		// while state 3 stays blocked until OnKeyUp clears it.
		for (int i = 0; i < key.Length; i++)
		{
			if (e.KeyCode == key[i].code && key[i].state < 3)
			{
				key[i].state = 1; return;
			}
		}
	}

	protected override void OnKeyUp(Forms.KeyEventArgs e)
	{
		for (int i = 0; i < key.Length; i++)
			if (e.KeyCode == key[i].code) { key[i].state = 0; return; }
	}

	private void Tick(object sender, EventArgs e)
	{
		// The timer is stopped for the whole tick and restarted at the end, so a slow tick never
		// overlaps the next one.
		timer.Stop();
		Music.Replay();
		if (gamestate == 0)
		{
			// Keys 4-8 (A, D, W, S, C) are turns; the first fresh one wins, and every held key
			// from 0 to 8 is used up so the turn is not repeated.
			for (int j = 4; j < 9; j++)
			{
				if (key[j].state == 1)
				{
					splayerA.Play();
					for (int i = 0; i < 9; i++)
						if (key[i].state > 0) key[i].state = 3;
					turn = j - 4; cnt = 0;
					// Turns 0 and 1 move the horizontal axis by +1 or -1 modulo 4, skipping the
					// vertical axis. For example, with left 1 and up 2, A gives 2, which equals
					// up, so the result is 3.
					switch (turn)
					{
					case 0:
						dis_left += 1;
						if (dis_left % 4 == dis_up) dis_left += 1;
						break;
					case 1:
						dis_left += 3;
						if (dis_left % 4 == dis_up) dis_left += 3;
						break;
					case 2:
						dis_up += 1;
						if (dis_up % 4 == dis_left) dis_up += 1;
						break;
					case 3:
						dis_up += 3;
						if (dis_up % 4 == dis_left) dis_up += 3;
						break;
					case 4:
						// C swaps to the two axes not shown. Left 0 and up 2 sum to 2, giving
						// 5-0=5 and 5-2=3, so axes 1 and 3 after modulo 4; left 0 and up 1 sum to
						// 1, giving 3 and 2.
						if (dis_left + dis_up == 1 | dis_left + dis_up == 5)
						{
							dis_left = 3 - dis_left; dis_up = 3 - dis_up;
						}
						else
						{
							dis_left = 5 - dis_left; dis_up = 5 - dis_up;
						}
						break;
					}
					dis_left %= 4; dis_up %= 4;
					DrawMaze(nmaze);
					dis = turn; if (turn == 4) dis = rnd.Next(4);
					// The new plane and the sprite start 360+SWITCH_LEN pixels back against the
					// slide direction; a random direction is used for C.
					nmaze.iout = MoveRec(imaze.iout, -360 - SWITCH_LEN, dis);
					me.iout = MoveRec(CharaRec(place, false),
						-360 - SWITCH_LEN, dis);
					me.iin = new Drawing.Rectangle(dis * 16, 0, 16, 16);
					gamestate = 2;
					break;
				}
			}
			if (gamestate != 2) Walk();
			if (gamestate == 0)
			{
				int l = 0;
				if (key[10].state == 1)
				{
					l = 1; key[10].state = 3;
				}
				if (key[9].state == 1)
				{
					l = 2; key[9].state = 3;
				}
				if (l > 0)
				{
					// x and y are the player's coordinates along the shown axes, which is where
					// the cell is drawn in the maze bitmap.
					int x = GetPoint(place, dis_left), y = GetPoint(place, dis_up);
					Drawing.Graphics g = Drawing.Graphics.FromImage(imaze.bmp);
					g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
					if (mark[place] > 0) Unmark(g, x, y, Road(place));
					// Pressing the same mark again clears it; a different mark replaces it.
					if (mark[place] == l) mark[place] = 0;
					else { Mark(g, x, y, l); mark[place] = l; }
					g.Dispose();
				}
			}
		}
		else if (gamestate == 1)
		{
			// A held arrow key becomes state 2, so Walk continues in that direction after this
			// step without a new press.
			for (int i = 0; i < 4; i++)
				if (key[i].state == 1) key[i].state = 2;
			for (int i = 4; i < 9; i++)
				if (key[i].state == 1) key[i].state = 3;
			// dis/2*2+1-dis%2 is the opposite direction (0 to 1, 1 to 0, 2 to 3, 3 to 2); pressing
			// it in the first half of a step is used up instead of reversing.
			if (cnt < WALK / 2 & key[dis / 2 * 2 + 1 - dis % 2].state > 0)
				key[dis / 2 * 2 + 1 - dis % 2].state = 3;
			// The sprite moves rsize/WALK pixels per tick and alternates walking frames; once cnt
			// reaches WALK, place moves one cell and the sprite snaps to it.
			me.iout = MoveRec(me.iout, rsize / WALK, dis);
			me.iin = new Drawing.Rectangle(dis * 16, cnt % 2 * 16, 16, 16);
			if (cnt >= WALK)
			{
				switch (dis)
				{
				case 0: place = AddPoint(place, dis_left, -1); break;
				case 1: place = AddPoint(place, dis_left, 1); break;
				case 2: place = AddPoint(place, dis_up, -1); break;
				case 3: place = AddPoint(place, dis_up, 1); break;
				}
				me.iout = CharaRec(place, false);
				me.iin = new Drawing.Rectangle(dis * 16, 0, 16, 16);
				if (place == goal)
				{
					// Chapters 1-3 write their story on reaching the goal; on Yes the file is
					// opened and the next maze is built behind the black state 10, otherwise the
					// curtain closes first.
					if (story < 3)
					{
						for (int i = 0; i < key.Length; i++)
							if (key[i].state > 0) key[i].state = 3;
						story++; cnt = 0;
						if (OutputStory()) { CallMakeMaze(); gamestate = 10; }
						else
						{
							splayerA.Play();
							curtain.Set(0);
							gamestate = 6;
						}
					}
					else
					{
						// The final chapter or free play gives the goal scene: moon at the goal
						// and a sparkle two cells tall above the player.
						splayerA = new System.Media.SoundPlayer(
							"dat/goal.wav");
						splayerA.Play();
						splayerB = new System.Media.SoundPlayer(
							"dat/open.wav");
						splayerB.Load();
						moon.iout = CharaRec(goal, false);
						kira_end.iout = CharaRec(place, false);
						kira_end.iout.Y -= kira_end.iout.Height;
						kira_end.iout.Height *= 2;
						cnt = 0; gamestate = 5;
					}
				}
				else Walk();
			}
		}
		else if (gamestate == 2)
		{
			imaze.iout = MoveRec(imaze.iout, SWITCH_SPD, dis);
			nmaze.iout = MoveRec(nmaze.iout, SWITCH_SPD, dis);
			me.iout = MoveRec(me.iout, SWITCH_SPD, dis);
			// Each tick moves the three rectangles SWITCH_SPD pixels until the new plane is within
			// that distance of (136,56). For a rightward slide nmaze starts at X -364 and reaches
			// -214, -64 and then 86, which stops the slide after three ticks.
			if (nmaze.iout.Y > 56 - SWITCH_SPD & nmaze.iout.Y < 56 + SWITCH_SPD &
				nmaze.iout.X > 136 - SWITCH_SPD & nmaze.iout.X < 136 + SWITCH_SPD)
			{
				// The pictures swap, so the next turn draws its slice into the old one's bitmap.
				Drawing.Bitmap old = imaze.bmp;
				imaze.bmp = nmaze.bmp;
				nmaze.bmp = old;
				imaze.iout = new Drawing.Rectangle(136, 56, imaze.bmp.Width, imaze.bmp.Height);
				me.iout = CharaRec(place, false);
				// Only the axes changed by this turn get new board labels; C changes both.
				if (turn < 2 | turn == 4) TurnLeft(dis_left);
				if (turn >= 2 | turn == 4) TurnUp(dis_up);
				for (int i = 0; i < 9; i++) if (key[i].state == 1) key[i].state = 3;
				gamestate = 3;
			}
		}
		else if (gamestate == 3)
		{
			// The loop stops at the first key from 4 up that is still down, so play resumes only
			// once A, D, W and S are all released.
			for (int i = 4; i < key.Length; i++)
			{
				if (key[i].state != 0) break;
				if (i == 7) gamestate = 0;
			}
		}
		else if (gamestate == 4)
		{
			// cnt was set to 0 when entering this state, so the maze is redrawn once on the next
			// tick, on this thread, as the curtain opens.
			if (cnt == 1) DrawMaze(imaze);
			if (curtain.alpha > 0) curtain.Fade(-32);
			else gamestate = 0;
		}
		else if (gamestate == 5)
		{
			// The curtain darkens by 5 each tick; the last chapter then writes its story, while
			// free play goes to the end menu.
			if (curtain.alpha < 255) curtain.Fade(5);
			else
			{
				if (cnt >= 30)
				{
					if (story == 3)
					{ story++; if (OutputStory()) cnt = 0; gamestate = 10; }
					else
					{
						splayerA = new System.Media.SoundPlayer(
							"dat/open.wav");
						splayerA.Load();
						splayerB.Play();
						gamestate = 50;
					}
				}
			}
		}
		else if (gamestate == 6)
		{
			if (curtain.alpha < 255) curtain.Fade(32);
			else { CallMakeMaze(); gamestate = 110; }
		}
		else if (gamestate == 10)
		{
			// Waits until the form is active again, for example after the story file was opened,
			// and at least 20 ticks have passed.
			if (Forms.Form.ActiveForm == this & cnt > 20)
			{
				if (story < 4) gamestate = 110;
				else
				{
					Title();
					cnt = 0; gamestate = 100;
				}
			}
		}
		else if (gamestate == 50)
		{
			// The end menu offers another maze (index 0) or a return to the title.
			if (key[9].state == 1)
			{
				if (endmenu.index == 0)
				{
					splayerA = new System.Media.SoundPlayer(
						"dat/turn.wav");
					splayerA.Load();
					splayerB = new System.Media.SoundPlayer(
						"dat/walk.wav");
					splayerB.Load();
					CallMakeMaze();
					gamestate = 110;
				}
				else
				{
					Title();
					cnt = 0; gamestate = 100;
				}
			}
			else if (key[2].state == 1 & key[3].state == 0)
			{
				key[2].state = 3; splayerA.Play(); endmenu.Next();
			}
			else if (key[3].state == 1 & key[2].state == 0)
			{
				key[3].state = 3; splayerA.Play(); endmenu.Back();
			}
		}
		else if (gamestate >= 100 & gamestate < 110)
		{
			if (gamestate == 100)
			{
				if (curtain.alpha > 0) curtain.Fade(-50);
				else
				{
					Music.Play("kokusei_musmus.wav");
					splayerA.Play();
					gamestate = 101;
				}
			}
			else if (gamestate == 101)
			{
				if (key[9].state == 1)
				{
					if (titlemenu.index == 0)
					{
						splayerB.Play();
						cnt = 0; gamestate = 102;
					}
					else Close();
				}
				else if (key[2].state == 1 & key[3].state == 0)
				{
					key[2].state = 3; splayerA.Play(); titlemenu.Next();
				}
				else if (key[3].state == 1 & key[2].state == 0)
				{
					key[3].state = 3; splayerA.Play(); titlemenu.Back();
				}
				else if ((key[0].state == 1 |
								 key[0].state == 2 & cnt % 20 == 0) &
								 key[1].state == 0)
				{
					key[0].state = 2;
					System.Media.SystemSounds.Beep.Play();
					if (snum.num > 2) snum.Set(snum.num - 1);
				}
				else if ((key[1].state == 1 |
									 key[1].state == 2 & cnt % 20 == 0) &
									 key[0].state == 0)
				{
					key[1].state = 2;
					System.Media.SystemSounds.Beep.Play();
					if (snum.num < 25) snum.Set(snum.num + 1);
				}
			}
			else if (gamestate == 102)
			{
				if (curtain.alpha < 255)
					curtain.Fade(50);
				else
				{
					bg = new Image("bg");
					splayerA = new System.Media.SoundPlayer(
						"dat/turn.wav");
					splayerA.Load();
					splayerB = new System.Media.SoundPlayer(
						"dat/walk.wav");
					splayerB.Load();
					CallMakeMaze();
					gamestate = 110;
				}
			}
			// The title overlay pulses in a triangle wave with a 40-tick period; for example cnt
			// 25 gives (40-25)*7 = 105.
			if (cnt % 40 < 20) title_effect.Set((cnt % 40) * 7);
			else title_effect.Set((40 - cnt % 40) * 7);
		}
		else
		{
			// The spinner frame moves every 4 ticks: cnt 20 gives 5%4 = 1, so X is 32.
			if (cnt % 4 == 0) loading.iin.X = cnt / 4 % 4 * 32;
			// Progress is cells reached over all size^4 cells; size 3 has 81 cells, so 27 reached
			// shows 33.
			if (size > 0) wnum.Set(wait * 100 / (size * size * size * size));
			if (!maze_making) { cnt = 0; gamestate = 4; }
		}
		// Not while the worker task draws from rnd (a maze built behind gamestate 10).
		if (gamestate < 50 & cnt % 4 == 0 & !maze_making)
		{
			if (guide_rec != null) guide_rec.Dispose();
			guide_rec = new Drawing.SolidBrush(Drawing.Color.FromArgb(
				rnd.Next(50) + 50, 255, 255, 255));
		}
		cnt++;
		this.Invalidate();
		timer.Start();
	}

	void Title()
	{
		// Resets the title screen: new title image, menu sounds loaded and a fully dark curtain
		// for state 100 to fade out.
		bg = new Image("title");
		splayerA = new System.Media.SoundPlayer(
			"dat/open.wav");
		splayerA.Load();
		splayerB = new System.Media.SoundPlayer(
			"dat/start.wav");
		splayerB.Load();
		curtain.Set(255);
	}

	void Walk()
	{
		// Leaves state 0, 1 or 3 in gamestate. The first arrow key pressed or held that has no
		// wall ahead starts a step, while a blocked key only turns the sprite.
		gamestate = 0;
		for (int i = 0; i < 4; i++)
		{
			if (key[i].state == 1 | key[i].state == 2)
			{
				bool b = true;
				switch (i)
				{
				case 0: if (IsWall(place, dis_left, -1)) b = false; break;
				case 1: if (IsWall(place, dis_left,  1)) b = false; break;
				case 2: if (IsWall(place, dis_up,   -1)) b = false; break;
				case 3: if (IsWall(place, dis_up,    1)) b = false; break;
				}
				dis = i;
				me.iin = new Drawing.Rectangle(i * 16, 0, 16, 16);
				if (b) { cnt = 0; gamestate = 1; break; }
			}
		}
		// A used-up turn key overrides a step and waits in state 3 for release.
		for (int i = 4; i < 9; i++)
			if (key[i].state == 3) gamestate = 3;
		// splayerB is the walking sound: it loops while stepping.
		if (gamestate == 1) splayerB.PlayLooping();
		else if (gamestate == 3) splayerB.Play();
		else splayerB.Stop();
	}

	bool Wall(int xx, int yy, int dd)
	{
		// Maps plane coordinates (xx,yy) to a cell by putting them into place's index along the
		// two shown axes.
		int p = SetPoint(place, dis_left, xx);
		p = SetPoint(p, dis_up, yy);
		return wall[p * 4 + dd];
	}
	bool IsWall(int p, int dir, int dd)
	{
		// Looks one step along axis dir; the low edge counts as a wall, and a step backwards reads
		// the wall stored on the lower neighbour's positive side.
		if (GetPoint(p, dir) + dd < 0) return true;
		int pp = p;
		if (dd == -1) pp = AddPoint(pp, dir, -1);
		return wall[pp * 4 + dir];
	}
	int Road(int p)
	{
		// Counts the open ways out of p along the two hidden axes, from 0 to 4, shown as a road
		// icon because those moves leave the plane.
		int roads = 0;
		for (int i = 0; i < 4; i++)
		{
			if (dis_left != i & dis_up != i)
			{
				if (!IsWall(p, i, -1)) roads++;
				if (!IsWall(p, i, 1)) roads++;
			}
		}
		return roads;
	}

	Drawing.Rectangle CharaRec(int p, bool bl)
	{
		int[] px = new int[4];
		// A cell whose hidden-axis coordinates differ from place's is not in the shown plane, so
		// an empty rectangle is returned.
		for (int i = 0; i < 4; i++)
		{
			px[i] = GetPoint(p, i);
			if (dis_left != i & dis_up != i)
			{
				if (px[i] != GetPoint(place, i))
					return new Drawing.Rectangle(0, 0, 0, 0);
			}
		}
		int x = rsize * px[dis_left] + blank2,
				y = rsize * px[dis_up] + blank2;
		// bl selects maze-bitmap coordinates (border 4); otherwise screen coordinates, where 140
		// and 60 are the bitmap's 136,56 position plus that border.
		if (bl) return new Drawing.Rectangle(4 + x, 4 + y, rsize - blank2 * 2 - 2,
			rsize - blank2 * 2 - 2);
		else return new Drawing.Rectangle(140 + x, 60 + y, rsize - blank2 * 2 - 2,
			rsize - blank2 * 2 - 2);
	}
	void TurnLeft(int dir)
	{
		dis_left = dir;
		// Row dir*48 labels the negative side of the axis and the row 24 below it the positive
		// side.
		board[0].iin.Y = dir * 48; board[1].iin.Y = dir * 48 + 24;
	}
	void TurnUp(int dir)
	{
		dis_up = dir;
		board[2].iin.Y = dir * 48; board[3].iin.Y = dir * 48 + 24;
	}

	Drawing.Rectangle MoveRec(Drawing.Rectangle rec, int len, int dir)
	{
		switch (dir)
		{
		case 0: rec.X -= len; break;
		case 1: rec.X += len; break;
		case 2: rec.Y -= len; break;
		case 3: rec.Y += len; break;
		}
		return rec;
	}

	bool OutputStory()
	{
		// Appends chapter story's text to story<story>.txt in Shift_JIS, then asks Yes or No; Yes
		// opens the file and makes the method return true.
		System.Text.Encoding enc = System.Text.Encoding.GetEncoding("Shift_JIS");
		System.IO.StreamWriter sw =
			new System.IO.StreamWriter("story" + story + ".txt", true, enc);
		sw.WriteLine(scenario[story - 1]);
		sw.Close();
		splayerB.Stop(); 
		bool b = false;
		string s = "story" + story + ".txtを出力しました。\n" +
							 "ファイルを開きますか？";
		if (Forms.MessageBox.Show(s,
			"ファイル出力", Forms.MessageBoxButtons.YesNo) == Forms.DialogResult.Yes)
		{
			System.Diagnostics.Process.Start("story" + story + ".txt");
			b = true;
		}
		return b;
	}

	protected override void OnPaint(Forms.PaintEventArgs e)
	{
		Drawing.Graphics g = e.Graphics;
		g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
		// States below 10 show play, 10-49 a black screen, 50-99 the end menu, 100-109 the title
		// and 110 and above loading.
		if (gamestate < 10)
		{
			bg.Draw(g);
			g.FillRectangle(guide_rec, 510, 332, 130, 148);
			imaze.Draw(g);
			if (gamestate == 2) nmaze.Draw(g);
			for (int i = 0; i < 4; i++)
			{
				board[i].Draw(g);
				kira_board[i].Draw(g, cnt);
			}
			if (gamestate == 5)
			{
				curtain.Draw(g);
				moon.Draw(g);
			}
			me.Draw(g);
			if (gamestate == 5) kira_end.Draw(g, cnt);
			// During play the curtain is drawn last to cover everything, but in state 5 it lies
			// under the moon and player so that they remain visible.
			if (gamestate == 4 | gamestate == 6) curtain.Draw(g);
		}
		else if (gamestate < 50)
		{
			g.FillRectangle(Drawing.Brushes.Black, rect_bg);
		}
		else if (gamestate < 100)
		{
			g.FillRectangle(Drawing.Brushes.Black, rect_bg);
			moon.Draw(g);
			me.Draw(g);
			endmenu.Draw(g);
		}
		else if (gamestate < 110)
		{
			g.FillRectangle(title_brush, rect_bg);
			kira_title.Draw(g, cnt);
			bg.Draw(g);
			title_effect.Draw(g);
			if (gamestate == 101)
			{
				titlemenu.Draw(g);
				if (story == 4)
				{
					snum.Draw(g);
					resize.Draw(g);
				}
			}
			else
			{
				curtain.Draw(g);
			}
		}
		else
		{
			g.FillRectangle(Drawing.Brushes.Black, rect_bg);
			wnum.Draw(g);
			per.Draw(g);
			loading.Draw(g);
		}
	}

	void DrawMaze(Image img)
	{
		Drawing.Graphics g = Drawing.Graphics.FromImage(img.bmp);
		g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
		// Grid lines are 2 pixels wide at rsize*n+2 inside a 4-pixel outer frame, and bitmaps are
		// at most 366 pixels wide, so 400 covers them all.
		g.FillRectangle(Drawing.Brushes.White, 0, 0, 400, 400);
		g.FillRectangle(Drawing.Brushes.Black, 0, 0, 4, rsize *size + 6);
		g.FillRectangle(Drawing.Brushes.Black, rsize * size + 2, 0, 4, rsize * size + 6);
		g.FillRectangle(Drawing.Brushes.Black, 0, 0, rsize * size + 6, 4);
		g.FillRectangle(Drawing.Brushes.Black, 0, rsize * size + 2, rsize * size + 6, 4);
		for (int x = 0; x < size; x++)
		{
			for (int y = 0; y < size; y++)
			{
				// Each cell draws only its right and lower walls, because the left and upper ones
				// belong to its neighbours.
				if (Wall(x, y, dis_left))
				{
					g.FillRectangle(Drawing.Brushes.Black, (x + 1) * rsize + 2, y * rsize + 2, 2, rsize + 2);
				}
				if (Wall(x, y, dis_up))
				{
					g.FillRectangle(Drawing.Brushes.Black, x * rsize + 2, (y + 1) * rsize + 2, rsize + 2, 2);
				}
				int p = SetPoint(place, dis_left, x); p = SetPoint(p, dis_up, y);
				int rd = Road(p);
				if (rd > 0) Unmark(g, x, y, rd);
				if (mark[p] > 0) Mark(g, x, y, mark[p]);
			}
		}
		// The moon appears only when the goal lies in the shown plane.
		moon.iout = CharaRec(goal, true);
		if (!moon.iout.IsEmpty) moon.Draw(g);
		g.Dispose();
	}
	void Mark(Drawing.Graphics g, int x, int y, int type)
	{
		// Type 1 or 2 picks the first or second mark frame, placed at a random offset inside the
		// cell.
		marker.iin.X = type * 16 - 16;
		marker.iout.X = rsize * x + rnd.Next(blank2) + 4;
		marker.iout.Y = rsize * y + rnd.Next(blank2 * 3) + 4;
		marker.Draw(g);
	}
	void Unmark(Drawing.Graphics g, int x, int y, int rd)
	{
		// Blanks the cell inside its grid lines; a road count of 1-4 then picks an 8-pixel icon
		// column, inset by blank2/2+4.
		x = rsize * x + 4; y = rsize * y + 4;
		int rr = rsize - 2;
		g.FillRectangle(Drawing.Brushes.White, x, y, rr, rr);
		if (rd > 0)
		{
			int d = blank2 / 2 + 4;
			rr -= blank2 + 2;
			Drawing.Rectangle rec = new Drawing.Rectangle(x + d, y + d, rr, rr);
			g.DrawImage(road.bmp, rec, new Drawing.Rectangle(rd * 8 - 8, 0, 7, 8),
				Drawing.GraphicsUnit.Pixel);
		}
	}

	[STAThread]
	public static void Main()
	{
		Forms.Application.Run(new Form1());
	}
	void CallMakeMaze()
	{
		// The flag is set before the task starts, so the loading state cannot see it cleared too
		// early.
		maze_making = true;
		task = System.Threading.Tasks.Task.Factory.StartNew(MakeMaze);
	}
	void MakeMaze()
	{
		// Chapters 0-3 use fixed sizes 3, 4, 5 and 7; only free play uses the title's chosen size.
		size = snum.num;
		if (story == 0) size = 3;
		if (story == 1) size = 4;
		if (story == 2) size = 5;
		if (story == 3) size = 7;
		int cells = size * size * size * size;
		int x, y, z, p, pp;
		wall = new bool[cells * 4];
		// For size 5, rsize is 72 and the bitmap side is 72*5+6 = 366; the maze is shown at that
		// size.
		rsize = 360 / size;
		int d = rsize * size + 6;
		imaze.bmp = new Drawing.Bitmap(d, d);
		imaze.iin = new Drawing.Rectangle(0, 0, d, d);
		nmaze.bmp = new Drawing.Bitmap(d, d);
		nmaze.iin = new Drawing.Rectangle(0, 0, d, d);
		// With size 5 and rsize 72, blank2 is (int)(70*0.15) = 10.
		blank2 = (int)((rsize - 2) * BLANK);
		pic = (rsize - blank2 * 2 - 2) / 16;

		// Positive-edge walls are always closed; every other wall is open with chance 1/4.
		for (x = 0; x < cells; x++)
		{
			for (y = 0; y < 4; y++)
			{
				if (GetPoint(x, y) == size - 1) { wall[x * 4 + y] = true; continue; }
				if (rnd.Next(4) == 0) wall[x * 4 + y] = false;
				else wall[x * 4 + y] = true;
			}
		}

		bool[] qc = new bool[cells];
		var qa = new System.Collections.Generic.List<int>();
		var qd = new System.Collections.Generic.List<int>();

		d = rnd.Next(cells);
		qd.Add(d); qc[d] = true;
		wait = 1;
		// Breadth-first fill from a random cell through open walls. A wall to an unreached cell
		// becomes a candidate in qa, and is dropped once its far side is reached. When the queue
		// empties, one random candidate is opened and its unreached side queued, so the loop ends
		// only when every cell is reachable.
		while (true)
		{
			d = qd[0]; p = 1;
			// Axis 3 has stride 1 and axis 0 stride size^3, matching AddPoint, so p grows by a
			// factor of size as x goes down.
			for (x = 3; x >= 0; x--)
			{
				int sx = GetPoint(d, x);
				bool b1 = sx == 0, b2 = sx == size - 1;
				for (y = -1; y < 2; y += 2)
				{
					if (b1 & y == -1 | b2 & y == 1) continue;
					z = d + p * y;
					if (y == -1) pp = z * 4 + x;
					else pp = d * 4 + x;
					if (wall[pp])
					{
						if (qc[z]) qa.Remove(pp);
						else qa.Add(pp);
						continue;
					}
					if (!qc[z])
					{
						qd.Add(z); qc[z] = true;
						wait++;
					}
				}
				p *= size;
			}
			qd.RemoveAt(0);
			if (qd.Count == 0)
			{
				if (qa.Count == 0) break;
				d = rnd.Next(qa.Count);
				p = qa[d]; qa.RemoveAt(d); wall[p] = false;
				// p/4 is the cell holding the wall on its positive side; whichever side is still
				// unreached is queued.
				if (!qc[p / 4]) d = p / 4; else d = AddPoint(p / 4, p % 4, 1);
				qd.Add(d); qc[d] = true;
				wait++;
			}
		}

		place = rnd.Next(cells);
		int dd = 0;
		int[] len = new int[cells];
		for (x = 0; x < len.Length; x++) len[x] = -1;
		qd.Add(place); len[place] = 0;
		// Breadth-first distances from the start; dd is the largest so far, and cells nearer than
		// both GOAL_DIS and dd are removed from qd as the loop goes.
		for (p = 0; p < qd.Count; )
		{
			for (x = 0; x < 4; x++)
			{
				for (y = -1; y < 2; y += 2)
				{
					if (GetPoint(qd[p], x) == 0 & y == -1) continue;
					if (GetPoint(qd[p], x) == size - 1 & y == 1) continue;
					if (IsWall(qd[p], x, y)) continue;
					z = AddPoint(qd[p], x, y);
					if (len[z] != -1) continue;
					qd.Add(z); len[z] = len[qd[p]] + 1;
					if (len[z] > dd) dd++;
				}
			}
			if (len[qd[p]] < GOAL_DIS & len[qd[p]] < dd)
				qd.RemoveAt(p);
			else p++;
		}
		// dd may grow after a cell was kept, so the filter is run again. If the farthest cell is 3
		// steps away, only cells at distance 3 remain as goal choices.
		for (p = 0; p < qd.Count; )
			if (len[qd[p]] < GOAL_DIS & len[qd[p]] < dd)
				qd.RemoveAt(p);
			else p++;
		goal = qd[rnd.Next(qd.Count)];

		mark = new int[cells];
		for (int p2 = 0; p2 < mark.Length; p2++) mark[p2] = 0;

		marker.iout.Width = rsize - blank2 * 4; marker.iout.Height = rsize - blank2 * 4;
		// Each maze starts with axis 0 horizontal and axis 2 vertical, and the sprite faces down
		// (frame 48).
		TurnLeft(0); TurnUp(2);
		DrawMaze(imaze);
		imaze.iout = new Drawing.Rectangle(136, 56, imaze.bmp.Width, imaze.bmp.Height);
		me.iin = new Drawing.Rectangle(48, 0, 16, 16);
		me.iout = CharaRec(place, false);
		maze_making = false;
	}
	int Point(int x, int y, int z, int a)
	{
		// Builds a cell index from four coordinates, the first being most significant.
		return x * size * size * size + y * size * size + z * size + a;
	}
	int GetPoint(int p, int d)
	{
		// Reads one base-size digit. For size 3 and p 50: 50/27 = 1, 50/9%3 = 2, 50/3%3 = 1 and
		// 50%3 = 2, giving {1,2,1,2}.
		switch (d)
		{
		case 0: return p / size / size / size;
		case 1: return p / size / size % size;
		case 2: return p / size % size;
		case 3: return p % size;
		default: return -1;
		}
	}
	int SetPoint(int p, int d, int pp)
	{
		// Replaces digit d with pp. For size 3, p 50, d 2 and pp 0: 50+(-1+0)*3 = 47, which is
		// {1,2,0,2}.
		switch (d)
		{
		case 0: return p % (size * size * size) + pp * size * size * size;
		case 1: return p + (-p / size / size % size + pp) * (size * size);
		case 2: return p + (-p / size % size + pp) * size;
		case 3: return p - p % size + pp;
		default: return -1;
		}
	}
	int AddPoint(int p, int d, int pp)
	{
		// Moves pp steps along axis d without a range check; callers check GetPoint first.
		switch (d)
		{
		case 0: return p + pp * size * size * size;
		case 1: return p + pp * size * size;
		case 2: return p + pp * size;
		case 3: return p + pp;
		default: return -1;
		}
	}
	string PointToString(int p)
	{
		// Formats p as its four coordinates in braces, for example {1,2,1,2}.
		return "{" + GetPoint(p, 0) + "," + GetPoint(p, 1) + "," + GetPoint(
			p, 2) + "," + GetPoint(p, 3) + "}";
	}
}
}
