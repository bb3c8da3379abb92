using System.Numerics;
using TelreLin.Gameplay.Animation;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>A rig's sampled poses placed in the world, parent before child.</summary>
public class SkeletonTests
{
    [Fact]
    public void ChildBonesArePlacedOnTheirParentsAndSkinnedFromTheBindPose()
    {
        var turned = new BonePose(new Vector3(0, 1, 0), Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2), Vector3.One);
        var arm = new BonePose(new Vector3(0, 0, -1), Quaternion.Identity, Vector3.One);
        var bindArm = Matrix4x4.CreateTranslation(0, -1, 1);
        var skeleton = new Skeleton([
            new SkeletonBone("root", -1, turned, Matrix4x4.Identity),
            new SkeletonBone("arm", 0, arm, bindArm)]);
        var placed = new Matrix4x4[2];
        var skinned = new Matrix4x4[2];

        skeleton.Place([turned, arm], Matrix4x4.CreateTranslation(10, 0, 0), placed, skinned);

        // The root stands 1 up from the character; the arm, 1 ahead of it, is swung round to -X.
        AssertNear(new Vector3(10, 1, 0), placed[0].Translation);
        AssertNear(new Vector3(9, 1, 0), placed[1].Translation);
        // A vertex at the arm's bind position lands where the arm now is.
        AssertNear(new Vector3(9, 1, 0), Vector3.Transform(new Vector3(0, 1, -1), skinned[1]));
    }

    [Fact]
    public void APoseScalesBeforeItTurns()
    {
        // Stretched 2 along X, turned a quarter round Y and raised 1: X lands 2 along -Z, 1 up.
        var pose = new BonePose(new Vector3(0, 1, 0), Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2), new Vector3(2, 1, 1));

        AssertNear(new Vector3(0, 1, -2), Vector3.Transform(Vector3.UnitX, pose.ToMatrix()));
    }

    [Fact]
    public void AQueuedFadeFollowsItsFadeButAStartDropsIt()
    {
        AnimationClip idle = new("idle", 1f), walk = new("walk", 1f), run = new("run", 1f), cast = new("cast", 1f);
        var clock = new AnimationClock();
        clock.Start(idle, true);
        clock.CrossFade(walk, 0.5f, true);
        clock.CrossFade(run, 0.5f, true);
        clock.Update(0.3f);
        Assert.Same(walk, clock.Clip);
        Assert.Same(run, clock.CrossFadeClip);

        // Queued behind the fade to run, then dropped by the start that stops that fade.
        clock.CrossFade(idle, 0.5f, true);
        clock.Start(cast, false);
        clock.CrossFade(walk, 0.1f, true);
        clock.Update(0.2f);

        Assert.Same(walk, clock.Clip);
        Assert.False(clock.IsCrossFading);
    }

    static void AssertNear(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");
}
