/*
 * Each test starts Form1 with a chosen number of empty story files, drives it with key presses and
 * ticks, and checks the gamestate values and private fields it passes through. The story count
 * picks the job: with 0 to 3 files the game plays a chapter whose maze size follows the chapter,
 * and with 4 it plays a free maze sized by the title's number chooser.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Game.Tests
{
/// <summary>One test for each job the game offers, driven through the keys and the timer.</summary>
public class JobTests : GameTest
{
	/// <summary>
	/// The four texts the form is expected to hold in scenario; a chapter goal writes the matching
	/// one into its story file.
	/// </summary>
	static readonly string[] Chapters = Enumerable.Range(1, 4)
		.Select(n => "第" + n + "章 chapter " + n + " placeholder").ToArray();

	/// <summary>
	/// Reads a story file as Shift JIS, one string per line, for comparison with Chapters.
	/// </summary>
	static string[] Story(int n) =>
		File.ReadAllLines("story" + n + ".txt", Encoding.GetEncoding("shift_jis"));

	[Fact]
	public void StartsOnTheTitleWithTheChapterTextsAndTheMusic()
	{
		// Playing is cleared first, so the later check proves that starting the title set it.
		FieldInfo playing = typeof(Music).GetField("Playing", BindingFlags.NonPublic | BindingFlags.Static);
		playing.SetValue(null, false);
		Start(0);
		Assert.Equal("4maze", form.Text);
		Assert.Equal(new Size(640, 480), form.ClientSize);
		Assert.Equal(100, State);
		Assert.Equal(Chapters, Get<string[]>("scenario"));
		Assert.Equal(0, Get<int>("story"));
		TickUntil(() => State == 101);
		Assert.Equal(0, Get<BlackCurtain>("curtain").alpha);
		Assert.True((bool)playing.GetValue(null));

		// Another track takes the place of the open one: the short goal sound ends long before the
		// title music would.
		MethodInfo mci = typeof(Music).GetMethod("mciSendString", BindingFlags.NonPublic | BindingFlags.Static);
		// The same buffer receives both status replies; 255 is the capacity passed with it.
		var mode = new StringBuilder(255);
		Music.Play("goal.wav");
		System.Threading.Thread.Sleep(300);
		mci.Invoke(null, new object[] { "status music mode", mode, 255, System.IntPtr.Zero });
		Assert.Equal("stopped", mode.ToString());
		Music.Play("kokusei_musmus.wav");
		mci.Invoke(null, new object[] { "status music mode", mode, 255, System.IntPtr.Zero });
		Assert.Equal("playing", mode.ToString());
	}

	[Fact]
	public void ResumesAtTheChapterAfterTheStoryFilesWritten()
	{
		// Story files 1, 2 and 3 give story 3; after story2.txt is removed, the count stops at the
		// first missing file and gives 1, whose maze has size 4.
		Start(3);
		Assert.Equal(3, Get<int>("story"));
		form.Dispose();
		File.Delete("story2.txt");
		form = new Form1();
		Assert.Equal(1, Get<int>("story"));
		Play();
		Assert.Equal(4, Get<int>("size"));
	}

	[Fact]
	public void TitleMenuWrapsAndItsSecondChoiceCloses()
	{
		Start(0);
		TickUntil(() => State == 101);
		Menu menu = Get<Menu>("titlemenu");
		var cursor = (Image)typeof(Menu).GetField("csr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
		// The cursor's Y is recorded so the wrap can be checked in pixels: the second entry sits
		// 90 below the first.
		int top = cursor.iout.Y;
		Press(Keys.Down);
		Assert.Equal(1, menu.index);
		Press(Keys.Up);
		Assert.Equal(0, menu.index);
		// Up from the first entry wraps to the last of the two.
		Press(Keys.Up);
		Assert.Equal(1, menu.index);
		Assert.Equal(top + 90, cursor.iout.Y);
		Press(Keys.Up);
		Assert.Equal(0, menu.index);
		Assert.Equal(top, cursor.iout.Y);
		Press(Keys.Down);
		Press(Keys.Enter);
		Assert.True(form.IsDisposed);
	}

	[Fact]
	public void SizeChooserStaysWithin2To25AndSetsTheFreeMaze()
	{
		Start(4);
		Assert.Equal(4, Get<int>("story"));
		TickUntil(() => State == 101);
		Number size = Get<Number>("snum");
		// The chooser starts at 4, so one Right gives 5; at 25 Right has no effect, and at 2 Left
		// has no effect.
		Press(Keys.Right);
		Assert.Equal(5, size.num);
		size.Set(25);
		Press(Keys.Right);
		Assert.Equal(25, size.num);
		size.Set(2);
		Press(Keys.Left);
		Assert.Equal(2, size.num);
		Play();
		Assert.Equal(2, Get<int>("size"));
	}

	[Fact]
	public void FirstChoiceLoadsANewMaze()
	{
		Start(0);
		TickUntil(() => State == 101);
		// Enter moves to 102 at once, before any tick; 110 follows while the maze is built, then
		// 4, where wnum shows 100, and finally 0.
		Press(Keys.Enter);
		Assert.Equal(102, State);
		TickUntil(() => State == 110);
		TickUntil(() => State == 4);
		Assert.Equal(100, Get<Number>("wnum").num);
		TickUntil(() => State == 0);
		Assert.Equal(3, Get<int>("size"));
		Assert.NotEqual(Get<int>("place"), Get<int>("goal"));
		Assert.False(Get<Image>("me").iout.IsEmpty);
	}

	[Fact]
	public void WalkStopsAtWallsAndGoesOnWhileHeld()
	{
		Start(0);
		Play();
		// Only the two steps down from (1,1,0,1) are open; axis 2 is the up-down one.
		bool[] wall = CloseAllWalls();
		int from = (int)Call("Point", 1, 1, 0, 1);
		// In this size-3 maze a step along axis 2 moves the index by 3, and the wall entry of a
		// cell closes its step forward along that axis.
		wall[from * 4 + 2] = wall[(from + 3) * 4 + 2] = false;
		Set("place", from);
		// Goal 0 keeps the walk from ending at a goal.
		Set("goal", 0);
		Press(Keys.Left);
		Press(Keys.Up);
		Assert.Equal(0, State);
		Assert.Equal(from, Get<int>("place"));
		// Down is held and never released, so after the first step the walk goes on to the second
		// one and stops there at the closed wall.
		KeyDown(Keys.Down);
		Tick();
		Assert.Equal(1, State);
		TickUntil(() => State == 0);
		Assert.Equal((int)Call("Point", 1, 1, 2, 1), Get<int>("place"));
	}

	[Fact]
	public void TurnsSlideTheOldSliceOutAndTheNewIn()
	{
		Start(0);
		Play();
		Press(Keys.A);
		Assert.Equal(2, State);
		TickUntil(() => State == 0);
		Assert.Equal(1, Get<int>("dis_left"));
		Assert.Equal(2, Get<int>("dis_up"));
		Image[] board = Get<Image[]>("board");
		// The board images move in steps of 24 pixels: rows 2 and 3 for boards 0 and 1, rows 6 and
		// 7 for boards 2 and 3.
		Assert.Equal(48, board[0].iin.Y);
		Assert.Equal(72, board[1].iin.Y);
		Press(Keys.C);
		// During the slide the old and new slices are drawn on separate bitmaps.
		Assert.NotSame(Get<Image>("imaze").bmp, Get<Image>("nmaze").bmp);
		TickUntil(() => State == 0);
		Assert.Equal(0, Get<int>("dis_left"));
		Assert.Equal(3, Get<int>("dis_up"));
		Assert.Equal(144, board[2].iin.Y);
		Assert.Equal(168, board[3].iin.Y);
	}

	[Fact]
	public void MarksToggleAndRoadCountsHiddenPassages()
	{
		Start(0);
		Play();
		int place = Get<int>("place");
		Press(Keys.ShiftKey);
		Assert.Equal(1, Get<int[]>("mark")[place]);
		Press(Keys.ShiftKey);
		Assert.Equal(0, Get<int[]>("mark")[place]);
		Press(Keys.ShiftKey);
		Press(Keys.Enter);
		Assert.Equal(2, Get<int[]>("mark")[place]);
		// The mark stays set across a swap of the shown axes.
		Press(Keys.C);
		TickUntil(() => State == 0);
		Assert.Equal(2, Get<int[]>("mark")[place]);

		// With axes 0 and 2 shown, only the passages along axes 1 and 3 count.
		Press(Keys.C);
		TickUntil(() => State == 0);
		bool[] wall = CloseAllWalls();
		int center = (int)Call("Point", 1, 1, 1, 1);
		// The passage along axis 1 leads forward from center and the one along axis 3 leads back
		// to center - 1, so Road counts 2; the two open passages along the shown axes add nothing.
		wall[center * 4 + 1] = wall[(center - 1) * 4 + 3] = false;
		wall[center * 4 + 0] = wall[center * 4 + 2] = false;
		Assert.Equal(2, (int)Call("Road", center));
	}

	[Fact]
	public void ChapterGoalWritesItsStoryAndGoesOnToTheNextChapter()
	{
		Start(0);
		Play();
		// The Yes/No box runs its own modal loop, so the answer has to be armed before the step
		// that reaches the goal.
		AnswerNo();
		Press(GoalNextDoor());
		TickUntil(() => State != 1);
		Assert.Equal(6, State);
		Assert.Equal(1, Get<int>("story"));
		Assert.Equal(new[] { Chapters[0] }, Story(1));
		TickUntil(() => State == 0);
		Assert.Equal(4, Get<int>("size"));
	}

	[Fact]
	public void LastChapterGoalWritesStory4AndReturnsToTheTitle()
	{
		Start(3);
		Play();
		Assert.Equal(7, Get<int>("size"));
		// The window has to be shown so that xdotool can find and focus it by its title.
		form.Show();
		AnswerNo();
		Press(GoalNextDoor());
		TickUntil(() => State != 1);
		Assert.Equal(5, State);
		TickUntil(() => State == 10);
		Assert.Equal(4, Get<int>("story"));
		Assert.Equal(new[] { Chapters[3] }, Story(4));
		// The player comes back to the window; only then does the title return.
		Tick(30);
		Assert.Equal(10, State);
		// Focuses the window whose title is exactly 4maze; DoEvents then delivers the focus to the
		// form, so the state can move on to 100.
		System.Diagnostics.Process.Start("xdotool", "search --name ^4maze$ windowfocus").WaitForExit();
		TickUntil(() =>
		{
			Application.DoEvents();
			return State == 100;
		});
	}

	[Fact]
	public void FreePlayGoalOffersANewMazeOrTheTitle()
	{
		Start(4);
		Play();
		// A free maze has no Yes/No box, so no answer is armed.
		Press(GoalNextDoor());
		TickUntil(() => State == 50);
		Menu menu = Get<Menu>("endmenu");
		Press(Keys.Down);
		Assert.Equal(1, menu.index);
		Press(Keys.Up);
		Assert.Equal(0, menu.index);
		Press(Keys.Enter);
		Assert.Equal(110, State);
		TickUntil(() => State == 0);
		Assert.Equal(4, Get<int>("size"));
		// Free play writes no story file past story4.txt.
		Assert.False(File.Exists("story5.txt"));
		Press(GoalNextDoor());
		TickUntil(() => State == 50);
		Press(Keys.Up);
		Press(Keys.Enter);
		Assert.Equal(100, State);
	}
}
}
