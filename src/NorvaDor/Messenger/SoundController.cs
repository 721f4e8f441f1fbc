/*
 * Plays clips on audio source objects created from a prefab under this object. One-shot sounds
 * destroy themselves when their clip ends. Looping sounds are listed in sounds and driven by a
 * PlaySound coroutine until their time runs out or FlushAllSound ends them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaDor.Messenger {
  public class SoundController : MonoBehaviour {

    [Header ("Prefabs")]
    public GameObject audioSourcePrefab;
    public List<GameObject> sounds = new List<GameObject> ();

    /**
     *  Stop still media playing
     */
    public void FlushAllSound () {
      // Coroutines are stopped first so no loop touches an instance after it is destroyed;
      // one-shot sounds are not in the list and keep playing.
      StopAllCoroutines ();

      for (int i = 0; i < sounds.Count; i++) {
        Destroy (sounds[i]);
      }
      sounds.Clear ();
    }

    /**
     *  Play sound and destroy after playing
     */
    public void PlaySoundAndDestroy (AudioClip audioClip, float volume = 1, float pitch = 1, float spatialBlend = 0) {
      GameObject instance = Instantiate (audioSourcePrefab, transform);

      AudioSource audioSource = instance.GetComponent<AudioSource> ();
      audioSource.clip = audioClip;
      audioSource.volume = volume;
      audioSource.pitch = pitch;
      audioSource.spatialBlend = spatialBlend;
      audioSource.Play ();

      // Lifetime is the clip length in seconds at the given pitch.
      Destroy (instance, audioClip.length / Mathf.Abs (pitch));
    }

    /**
     *  Play sound continuously for some time
     */
    public void PlayLoopSound (AudioClip audioClip, float playForHowLong = float.MaxValue, float timeBetweenPlay = 0, float volume = 1, float pitch = 1, float spatialBlend = 0) {
      GameObject instance = Instantiate (audioSourcePrefab, transform);
      instance.transform.localPosition = Vector3.zero;

      AudioSource audioSource = instance.GetComponent<AudioSource> ();
      audioSource.clip = audioClip;
      audioSource.volume = volume;
      audioSource.pitch = pitch;
      audioSource.spatialBlend = spatialBlend;

      sounds.Add (instance);

      StartCoroutine (PlaySound (instance, playForHowLong, timeBetweenPlay));
    }

    /// <summary>
    /// pause starts at timeBetweenPlay, so the first play is immediate. With timeBetweenPlay 0, the
    /// clip restarts on the frame after it stops. timer counts every frame, including the gaps
    /// between plays.
    /// </summary>
    private IEnumerator PlaySound (GameObject instance, float playForHowLong, float timeBetweenPlay) {
      AudioSource audioSource = instance.GetComponent<AudioSource> ();
      float timer = 0;
      float pause = timeBetweenPlay;

      // instance becomes null once destroyed elsewhere, which ends the loop.
      while (instance != null && timer <= playForHowLong) {
        // Replays once the clip has been stopped for timeBetweenPlay seconds.
        if (!audioSource.isPlaying) {
          if (pause >= timeBetweenPlay) {
            audioSource.Play ();
            pause = 0;
          } else {
            pause += Time.deltaTime;
          }
        }
        timer += Time.deltaTime;
        yield return null;
      }

      sounds.Remove (instance);
      Destroy (instance);
    }
  }
}
