/*
 * Checks the rules under the jobs by calling Form1's private methods directly. The maze test
 * builds a maze for each story, walks it breadth first through IsWall and AddPoint, and checks
 * reach, outer walls and goal distance. The turn test presses each turn key for every ordered pair
 * of distinct shown axes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Game.Tests
{
/// <summary>The rules the jobs rest on: maze making and turning the view.</summary>
public class RuleTests : GameTest
{
	/// <summary>
	/// Stories 0 to 3 fix the size; story 4 takes the chooser's value, which is set to 2 here.
	/// </summary>
	[Theory]
	[InlineData(0, 3)]
	[InlineData(1, 4)]
	[InlineData(2, 5)]
	[InlineData(3, 7)]
	[InlineData(4, 2)]
	public void MazeReachesEveryCellAndPutsTheGoalFarOff(int story, int size)
	{
		Start(0);
		Set("story", story);
		Get<Number>("snum").Set(2);
		Call("MakeMaze");
		Assert.Equal(size, Get<int>("size"));
		bool[] wall = Get<bool[]>("wall");
		// Four axes of size cells each: 81 cells for size 3.
		int cells = size * size * size * size;
		var distance = Enumerable.Repeat(-1, cells).ToArray();
		var queue = new Queue<int>();
		queue.Enqueue(Get<int>("place"));
		distance[Get<int>("place")] = 0;
		while (queue.Count > 0)
		{
			int p = queue.Dequeue();
			for (int d = 0; d < 4; d++)
			{
				// The last cell along an axis keeps its forward wall closed, so no step leads out
				// of the maze.
				if ((int)Call("GetPoint", p, d) == size - 1) Assert.True(wall[p * 4 + d]);
				for (int s = -1; s < 2; s += 2)
				{
					if ((bool)Call("IsWall", p, d, s)) continue;
					int q = (int)Call("AddPoint", p, d, s);
					if (distance[q] >= 0) continue;
					distance[q] = distance[p] + 1;
					queue.Enqueue(q);
				}
			}
		}
		Assert.DoesNotContain(-1, distance);
		int goal = distance[Get<int>("goal")];
		// The goal must be at least GOAL_DIS steps away, or at the largest distance when no cell
		// is that far, as in the 16 cells of size 2.
		Assert.True(goal >= Get<int>("GOAL_DIS") || goal == distance.Max(), "goal at " + goal);
	}

	[Fact]
	public void TurnsKeepTheShownAxesApartAndSwapShowsTheHiddenPair()
	{
		Start(0);
		Play();
		Keys[] turns = { Keys.A, Keys.D, Keys.W, Keys.S, Keys.C };
		for (int left = 0; left < 4; left++)
			for (int up = 0; up < 4; up++)
				for (int t = 0; up != left && t < turns.Length; t++)
				{
					Set("dis_left", left);
					Set("dis_up", up);
					// Press gives only one tick, so the slide is unfinished; resetting gamestate
					// lets the next turn start, and the new axes must already be set after that
					// tick.
					Set("gamestate", 0);
					Press(turns[t]);
					int newLeft = Get<int>("dis_left"), newUp = Get<int>("dis_up");
					Assert.NotEqual(newLeft, newUp);
					Assert.InRange(newLeft, 0, 3);
					Assert.InRange(newUp, 0, 3);
					// The swap must show exactly the two axes that were hidden, so the old and new
					// pairs together hold 0 to 3.
					if (t == 4)
						Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { left, up, newLeft, newUp }.OrderBy(a => a));
					else if (t < 2)
						Assert.True(newLeft != left && newUp == up);
					else
						Assert.True(newUp != up && newLeft == left);
				}
	}
}
}
