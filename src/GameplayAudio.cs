using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// One-shot gameplay sounds, played in the world. Clips are loaded by name from
    /// Resources/Audio.
    /// </summary>
    public static class GameplayAudio
    {
        /// <summary>
        /// Plays the named clip once at a point; the source goes when the clip ends.
        /// </summary>
        public static void PlayAt(string name, Vector3 position, float volume, float pitch)
        {
            AudioClip clip = Resources.Load<AudioClip>("Audio/" + name);
            if (clip == null) return;
            var go = new GameObject("One shot audio " + name);
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.spatialBlend = 1f;
            source.Play();
            Object.Destroy(go, clip.length / pitch);
        }
    }
}
