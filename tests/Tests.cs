/*
 * Every test starts from a scene built by Scene.Build, because xUnit makes a new instance of the
 * class for each test. It then holds keys for a number of 1/60 s frames through Scene.Play and
 * checks the player's body, its animated model and the spells. The properties read the live scene
 * each time they are used, so they always show the state after the last Play.
 */
using UnityEngine;
using Xunit;

// One class, so that no two tests share the stand-in's scene at once.
public class Tests
{
    private Player player = Scene.Build();

    private Vector3 position => player.transform.position;
    private Vector3 velocity => player.GetComponent<Rigidbody>().velocity;
    private Animator model => player.GetComponentInChildren<Animator>();

    [Fact]
    public void Run()
    {
        Scene.Play("D", 30);
        Assert.Equal(5, velocity.x, 0.05);
        Assert.True(position.x > 1.5 && model.transform.forward.x > 0.99);
        Scene.Play("-", 60);
        Assert.Equal(0, velocity.x, 0.01);
        Assert.True(model.transform.forward.x > 0.99);
        Scene.Play("A", 30);
        Assert.True(model.transform.forward.x < -0.99);
    }

    [Fact]
    public void Jump()
    {
        Scene.Play("Space", 1);
        Assert.Equal(6, velocity.y, 0.01);
        Scene.Play("-", 3);
        Scene.Play("Space", 1);
        Assert.True(velocity.y < 6);
        Scene.Play("-", 80);
        Scene.Play("Space", 1);
        Assert.Equal(6, velocity.y, 0.01);
    }

    [Fact]
    public void LedgeGrace()
    {
        // The player runs just past the floor's edge at x 5, then waits 5 frames (about 0.08 s) or
        // 15 frames (0.25 s) before jumping, on either side of the fallDelay of 0.15 s set in
        // Scene.Build.
        foreach (var (wait, jumps) in new[] { (5, true), (15, false) })
        {
            player = Scene.Build();
            while (position.x <= 5)
            {
                Scene.Play("D", 1);
            }
            Scene.Play("D", wait);
            Scene.Play("D+Space", 1);
            Assert.Equal(jumps, velocity.y > 3);
        }
    }

    [Fact]
    public void Wall()
    {
        Scene.Play("A", 90);
        // The wall spans x -4.5 to -3.5 and the player's box is 0.5 wide, so it stops with its
        // centre 0.25 from the wall's face.
        Assert.Equal(-3.25, position.x, 0.01);
        Assert.True((float)Scene.Value(model, "velocity") < 0.05);
        Scene.Play("A+Mouse0", 1);
        Assert.Empty(Scene.Spells());
    }

    [Fact]
    public void Cast()
    {
        Scene.Play("A", 20);
        Scene.Play("A+Mouse0", 1);
        var spell = Assert.Single(Scene.Spells());
        Assert.NotNull(spell.transform.parent);
        Scene.Play("D", 24);
        Assert.True(Mathf.Abs(velocity.x) < 0.5);
        Assert.Null(spell.transform.parent);
        Scene.Play("-", 30);
        Assert.Equal(-3.5, spell.transform.position.x, 0.01);
        Assert.True(Scene.Impact(spell));
        Scene.Play("D", 60);
        Assert.Empty(Scene.Spells());
        Scene.Play("Mouse0", 1);
        Scene.Play("-", 250);
        Scene.Play("Space", 10);
        Scene.Play("Mouse0", 1);
        Assert.Empty(Scene.Spells());
    }

    [Fact]
    public void Reset()
    {
        Scene.Play("D", 30);
        Scene.Play("R", 1);
        Assert.Equal(Vector3.zero, position);
    }
}
