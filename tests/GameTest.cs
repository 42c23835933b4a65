using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
/// <summary>
/// Drives Form1 as its timer and keyboard do: OnKeyDown/OnKeyUp and the private Tick, reached
/// through reflection. Runs in the output folder, which holds dat/, and removes the story files.
/// </summary>
public abstract class GameTest : IDisposable
{
	const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
	protected Form1 form;
	Timer answer;

	[System.Runtime.InteropServices.DllImport("libdl.so.2")]
	static extern IntPtr dlopen(string file, int mode);

	static GameTest()
	{
		// The sound card stand-in (RTLD_NOW | RTLD_GLOBAL), loaded before the first sound so that
		// Mono's libasound.so.2 is it.
		dlopen(Path.Combine(Folder, "libasound.so.2"), 0x102);
	}

	static string Folder => Path.GetDirectoryName(typeof(GameTest).Assembly.Location);

	protected GameTest()
	{
		Directory.SetCurrentDirectory(Folder);
		RemoveStories();
	}

	public void Dispose()
	{
		answer?.Dispose();
		form?.Dispose();
		RemoveStories();
	}

	static void RemoveStories()
	{
		for (int n = 1; n <= 4; n++) File.Delete("story" + n + ".txt");
	}

	/// <summary>Writes story1.txt..storyN.txt, then starts the game.</summary>
	protected void Start(int stories)
	{
		for (int n = 1; n <= stories; n++) File.WriteAllText("story" + n + ".txt", "");
		form = new Form1();
	}

	protected T Get<T>(string name) => (T)typeof(Form1).GetField(name, Private).GetValue(form);
	protected void Set(string name, object value) => typeof(Form1).GetField(name, Private).SetValue(form, value);
	protected object Call(string name, params object[] args) =>
		typeof(Form1).GetMethod(name, Private).Invoke(form, args);
	protected int State => Get<int>("gamestate");

	protected void Tick(int times = 1)
	{
		for (int i = 0; i < times; i++) Call("Tick", null, EventArgs.Empty);
	}

	/// <summary>Ticks until done holds, giving the maze worker time while it runs.</summary>
	protected void TickUntil(Func<bool> done)
	{
		var time = System.Diagnostics.Stopwatch.StartNew();
		while (!done())
		{
			Assert.True(time.ElapsedMilliseconds < 30000, "stuck in gamestate " + State);
			Tick();
			if (State == 110) System.Threading.Thread.Sleep(5);
		}
	}

	protected void KeyDown(Keys key) => Call("OnKeyDown", new KeyEventArgs(key));

	/// <summary>A short press: down for one tick, then up.</summary>
	protected void Press(Keys key)
	{
		KeyDown(key);
		Tick();
		Call("OnKeyUp", new KeyEventArgs(key));
	}

	/// <summary>From the title, takes the first choice and waits until the player can move.</summary>
	protected void Play()
	{
		TickUntil(() => State == 101);
		Press(Keys.Enter);
		TickUntil(() => State == 0);
	}

	/// <summary>Closes every wall of the maze, so a test opens only the passages it needs.</summary>
	protected bool[] CloseAllWalls()
	{
		bool[] wall = Get<bool[]>("wall");
		for (int i = 0; i < wall.Length; i++) wall[i] = true;
		return wall;
	}

	/// <summary>Opens a passage along the left-right axis and puts the goal behind it.</summary>
	protected Keys GoalNextDoor()
	{
		int place = Get<int>("place"), axis = Get<int>("dis_left");
		int sign = (int)Call("GetPoint", place, axis) == 0 ? 1 : -1;
		int next = (int)Call("AddPoint", place, axis, sign);
		Get<bool[]>("wall")[Math.Min(place, next) * 4 + axis] = false;
		Set("goal", next);
		return sign == 1 ? Keys.Right : Keys.Left;
	}

	/// <summary>
	/// Closes the chapter goal's Yes/No box from inside its modal loop; Show then returns Cancel,
	/// which the game takes as No.
	/// </summary>
	protected void AnswerNo()
	{
		answer = new Timer { Interval = 100 };
		answer.Tick += (s, e) =>
		{
			foreach (Form open in Application.OpenForms)
				if (open != form) { open.Close(); return; }
		};
		answer.Start();
	}
}
}
