/*
 * Adds each widget component to a new GameObject, sets its public fields, advances frames through
 * the harness and checks the resulting rotation, fill, visible characters, active state or child
 * audio sources. The checked numbers fit frames of a quarter second: speed 40 over two frames
 * gives 20 degrees, and fill speed 3 gives 0.75 after one frame.
 */
using System;
using NorvaDor.Messenger;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class WidgetTests : Harness
{
    /// <summary>
    /// The active flag is set before the component is added, so an inactive object can be set up
    /// before Unity runs its enable logic.
    /// </summary>
    static T Add<T>(bool active = true) where T : Component
    {
        GameObject gameObject = new GameObject(typeof(T).Name);
        gameObject.SetActive(active);
        return gameObject.AddComponent<T>();
    }

    [Fact]
    public void SpinnersTurnAtTheirSpeedInOppositeDirections()
    {
        SimpleLoading loading = Add<SimpleLoading>();
        rotatetotate rotating = Add<rotatetotate>();
        loading.rotateSpeed = rotating.rotateSpeed = 40;
        Frames(2);
        Assert.Equal(340, loading.transform.rotation.eulerAngles.z, 2);
        // Both turn 20 degrees: SimpleLoading turns backwards (360 − 20 = 340) and rotatetotate
        // turns forwards.
        Assert.Equal(20, rotating.transform.rotation.eulerAngles.z, 2);
    }

    [Fact]
    public void SimpleRotateTurnsIn72DegreeSteps()
    {
        simplerotate rotate = Add<simplerotate>();
        rotate.rotateSpeed = 2;
        Frames(1);
        Assert.Equal(0, rotate.transform.rotation.eulerAngles.z, 2);
        Frames(1);
        // The first frame leaves it at 0, and the second steps back 72 degrees, which reads as
        // 288.
        Assert.Equal(288, rotate.transform.rotation.eulerAngles.z, 2);
    }

    [Theory]
    [InlineData(typeof(loadingbar))]
    [InlineData(typeof(loadingcolorful))]
    public void FillBarsStartAgainOnceFull(Type bar)
    {
        GameObject gameObject = new GameObject("Bar");
        UnityEngine.UI.Image image = gameObject.AddComponent<UnityEngine.UI.Image>();
        bar.GetField("speed").SetValue(gameObject.AddComponent(bar), 3f);
        Frames(1);
        Assert.Equal(0.75f, image.fillAmount);
        Frames(1);
        // Fill stops at 1 rather than 1.5, then drops back to 0 on the next frame.
        Assert.Equal(1f, image.fillAmount);
        Frames(1);
        Assert.Equal(0f, image.fillAmount);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AppearingTextRevealsThenEndsAfterItsLoops(bool desactivateOnEndLoop)
    {
        AppearingTMP appearing = Add<AppearingTMP>(false);
        TextMeshProUGUI text = appearing.GetComponent<TextMeshProUGUI>();
        text.text = "abc";
        appearing.timeBeforeLoop = 0.5f;
        appearing.timeBetweenCharacters = 0.25f;
        appearing.desactivateOnEndLoop = desactivateOnEndLoop;
        appearing.gameObject.SetActive(true);
        // The visible counts, each run of one count written once: two reveals, one per loop.
        string seen = "0";
        for (int i = 0; i < 30; i++)
        {
            Frames(1);
            if (seen[^1] - '0' != text.maxVisibleCharacters) seen += text.maxVisibleCharacters;
        }
        Assert.Equal("01230123", seen);
        // After its loops the object is deactivated only when desactivateOnEndLoop is set.
        Assert.Equal(!desactivateOnEndLoop, appearing.gameObject.activeSelf);
    }

    [Fact]
    public void ShowHideFlipsItsTargetsOnlyWhenOnClickIsSet()
    {
        ShowHide showHide = Add<ShowHide>();
        GameObject shown = new GameObject("Shown"), hidden = new GameObject("Hidden");
        hidden.SetActive(false);
        showHide.targets = new[] { shown, hidden };
        // With onClick unset the click changes nothing; once it is set, each target's active state
        // flips.
        showHide.OnPointerClick(new PointerEventData(null));
        Assert.True(shown.activeSelf && !hidden.activeSelf);
        showHide.onClick = true;
        showHide.OnPointerClick(new PointerEventData(null));
        Assert.True(!shown.activeSelf && hidden.activeSelf);
    }

    static SoundController Sounds(out AudioClip clip)
    {
        SoundController sounds = Add<SoundController>();
        sounds.audioSourcePrefab = new GameObject("Source");
        sounds.audioSourcePrefab.AddComponent<AudioSource>();
        // 8000 samples at 8000 Hz make a one-second clip, which is four frames long.
        clip = AudioClip.Create("beep", 8000, 1, 8000, false);
        return sounds;
    }

    [Fact]
    public void SoundsPlayOnceOrForAGivenTimeThenGo()
    {
        SoundController sounds = Sounds(out AudioClip clip);
        sounds.PlaySoundAndDestroy(clip, 0.5f);
        AudioSource once = sounds.transform.GetChild(0).GetComponent<AudioSource>();
        Assert.True(once.isPlaying && once.volume == 0.5f && once.clip == clip);
        Frames(3);
        Assert.Equal(1, sounds.transform.childCount);
        Frames(1);
        Assert.Equal(0, sounds.transform.childCount);
        // A destroyed Unity object compares as false, so this checks that the source is gone.
        Assert.False(once);

        sounds.PlayLoopSound(clip, 2);
        AudioSource looping = sounds.sounds[0].GetComponent<AudioSource>();
        // With a duration of 2, the loop still plays at 1.5 seconds, and by 2.5 seconds it has
        // left the list and been destroyed.
        Frames(6);
        Assert.True(looping.isPlaying);
        Frames(4);
        Assert.Empty(sounds.sounds);
        Assert.False(looping);
    }

    [Fact]
    public void FlushAllSoundStopsAndDestroysEveryLoop()
    {
        SoundController sounds = Sounds(out AudioClip clip);
        sounds.PlayLoopSound(clip);
        sounds.PlayLoopSound(clip);
        Frames(1);
        sounds.FlushAllSound();
        // Destroy takes effect after the frame, so one frame passes before the children are
        // counted.
        Frames(1);
        Assert.Empty(sounds.sounds);
        Assert.Equal(0, sounds.transform.childCount);
    }
}
