using System.Numerics;
using TelreLin.Engine.Screen;
using Xunit;

namespace TelreLin.Tests.Engine;

/// <summary>Screen transitions: a fade out that holds the screen covered, and a fade in that ends itself.</summary>
public class TransitionScreenTests
{
	[Fact]
	public void AFadeOutCoversOverItsTimeAndReportsOnce()
	{
		var transitions = new ScreenTransitions();
		transitions.Begin(TransitionKind.Fade, new Vector3(0.5f, 0, 2), 0.5f);

		// Channels snap to bytes and clamp: 0.5 is 128/255.
		Assert.Equal(new Vector3(128 / 255f, 0, 1), transitions.Picture.Colour);
		Assert.Equal(0, transitions.Picture.Amount);
		for (var i = 0; i < 4; i++)
		{
			Assert.Null(transitions.Step(0.1f));
		}

		Assert.False(transitions.IsCovered);
		Assert.Equal(TransitionDirection.Out, transitions.Step(0.1f));
		Assert.True(transitions.IsCovered);
		// Covered stays covered, and the finish is not reported again.
		Assert.Null(transitions.Step(0.1f));
		Assert.Equal(1, transitions.Picture.Amount);
	}

	[Fact]
	public void AFadeInEndsTheTransitionAndOddTimesFinishInOneStep()
	{
		var transitions = new ScreenTransitions();
		transitions.End(TransitionKind.Alpha, Vector3.Zero, 0.2f);
		Assert.Equal(1, transitions.Picture.Amount);
		Assert.Null(transitions.Step(0.1f));
		Assert.Equal(TransitionDirection.In, transitions.Step(0.1f));
		Assert.False(transitions.IsActive);
		Assert.Equal(TransitionPicture.None, transitions.Picture);

		// A zero time runs the whole fade in one step; a negative step adds nothing.
		transitions.Begin(TransitionKind.CrossFade, Vector3.One, 0);
		Assert.Equal(TransitionDirection.Out, transitions.Step(0));
		transitions.End(TransitionKind.Fade, Vector3.One, 1);
		Assert.Null(transitions.Step(-1));
		Assert.Equal(1, transitions.Picture.Amount);

		// Starting no kind at all drops the transition.
		transitions.Begin(TransitionKind.None, Vector3.One, 1);
		Assert.False(transitions.IsActive);
	}
}
