// Stand-in for Unity's audio (AudioClip, AudioSource, AudioSettings, AnimationCurve): clips keep their format, sources keep their settings; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad = 0, Streaming = 2 }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys { get; set; }

        /// <summary>A curve from (timeStart, valueStart) to (timeEnd, valueEnd) with flat tangents.</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct AudioConfiguration
    {
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public sealed class AudioSettings
    {
        /// <summary>
        /// These are fixed figures; Unity reports the running audio configuration, whose sample
        /// rate depends on the output device.
        /// </summary>
        public static AudioConfiguration GetConfiguration() => new AudioConfiguration { sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };
    }

    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioClipLoadType loadType { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A silent clip of lengthSamples sample frames; a streamed one reports the Streaming load type.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // Unlike Unity, which throws for a null name or a length, channel count or frequency
            // that is not positive, no argument is checked here.
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
            };
        }
    }

    public class AudioBehaviour : Behaviour
    {
    }

    public sealed class AudioSource : AudioBehaviour
    {
        private bool playing;
        private float playStart;
        private AnimationCurve rolloffCurve;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        /// <summary>
        /// Unlike Unity, time does not advance while playing: only Pause adds the elapsed game time
        /// times pitch (3 s at pitch 1.5 adds 4.5), with no wrap or clamp at the clip's length.
        /// </summary>
        public float time { get; set; }
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void Play()
        {
            playing = true;
            playStart = Time.time;
        }

        public void Pause()
        {
            if (playing)
                time += (Time.time - playStart) * pitch;
            playing = false;
        }

        public void Stop()
        {
            playing = false;
            time = 0f;
        }

        /// <summary>A one-shot plays beside the source's clip and does not change isPlaying.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff)
                rolloffCurve = curve;
        }
    }
}
