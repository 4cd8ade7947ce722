// Stand-in for the Unity engine's AudioSource, AudioClip, AudioLowPassFilter and AudioMixerGroup: nothing is
// heard. A clip holds its samples; a source keeps its settings and plays by the game clock (playing from Play
// until Stop or the clip's end, looping on), and records each one-shot in OneShots for the host's part or a test.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed partial class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; internal set; }
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;
        public bool preloadAudioData { get; internal set; } = true;

        /// <summary>A clip of lengthSamples frames of silence, channels interleaved.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels],
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad };
        }

        /// <summary>
        /// Loading here finishes at once and never fails, so loadState is Loaded when the call
        /// returns; Unity can report Loading while a clip loads in the background.
        /// </summary>
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() { loadState = AudioDataLoadState.Unloaded; return true; }

        /// <summary>Interleaved samples from frame offsetSamples on, wrapping past the end, into data; false when the samples can't be read.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (!Readable("GetData") || data == null) return false;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }

        /// <summary>Writes interleaved samples from frame offsetSamples on, wrapping past the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (!Readable("SetData") || data == null) return false;
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }

        bool Readable(string what)
        {
            if (loadType == AudioClipLoadType.DecompressOnLoad && loadState == AudioDataLoadState.Loaded && this.data.Length > 0) return true;
            Debug.LogError($"{what}: the samples of '{name}' can't be accessed (load type {loadType}, {loadState})");
            return false;
        }
    }

    public partial class AudioSource : Behaviour
    {
        bool playing, paused, seek;
        float startedAt, startOffset, pitchValue = 1f;
        AnimationCurve rolloffCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

        public AudioClip clip;
        /// <summary>
        /// Volume, mute, spatial blend, rolloff and the other mix settings are only kept here:
        /// nothing is heard or attenuated by them, unlike Unity, which applies them to the sound
        /// played.
        /// </summary>
        public float volume = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public float dopplerLevel = 1f;
        public float spread;
        public int priority = 128;
        public float panStereo;
        public float reverbZoneMix = 1f;
        public bool bypassEffects, bypassListenerEffects, bypassReverbZones, ignoreListenerPause, ignoreListenerVolume;
        public AudioMixerGroup outputAudioMixerGroup;

        /// <summary>Stand-in record of every PlayOneShot: the clip, its volume scale and the game time it started.</summary>
        public List<(AudioClip clip, float volumeScale, float at)> OneShots { get; private set; } = new();

        public float pitch { get => pitchValue; set { Rebase(); pitchValue = value; } }

        float Position => startOffset + (paused ? 0f : (Time.time - startedAt) * Mathf.Abs(pitchValue));
        void Rebase() { startOffset = Position; startedAt = Time.time; }

        /// <summary>True from Play until Stop, the end of a clip that doesn't loop, or the source being switched off.</summary>
        public bool isPlaying => playing && !paused && clip != null && isActiveAndEnabled && (loop || Position < clip.length);

        public float time
        {
            get => clip == null || !playing ? startOffset : loop && clip.length > 0 ? Position % clip.length : Mathf.Min(Position, clip.length);
            set { seek = !isPlaying; startOffset = Mathf.Max(0f, value); startedAt = Time.time; }
        }

        public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set => time = clip != null ? (float)value / clip.frequency : 0f; }

        public void Play()
        {
            if (!isActiveAndEnabled) return;
            // a time set while stopped is where it starts; otherwise it starts from the beginning
            if (!seek) startOffset = 0f;
            seek = false;
            playing = true;
            paused = false;
            startedAt = Time.time;
        }

        public void PlayDelayed(float delay) { Play(); startOffset = -delay * Mathf.Abs(pitchValue); }

        public void Stop() { playing = paused = seek = false; startOffset = 0f; }
        public void Pause() { if (!playing || paused) return; Rebase(); paused = true; }
        public void UnPause() { if (!paused) return; paused = false; startedAt = Time.time; }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (isActiveAndEnabled) OneShots.Add((clip, volumeScale, Time.time));
        }

        /// <summary>
        /// Only the custom rolloff curve is kept; curves set for spatial blend, spread or reverb
        /// zone mix are dropped, and reading one back gives a flat curve built from the matching
        /// field, whereas Unity keeps each curve it is given.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { if (type == AudioSourceCurveType.CustomRolloff) rolloffCurve = curve; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) =>
            type == AudioSourceCurveType.CustomRolloff ? rolloffCurve : AnimationCurve.Constant(0f, 1f, type == AudioSourceCurveType.SpatialBlend ? spatialBlend : type == AudioSourceCurveType.Spread ? spread : reverbZoneMix);

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() => Stop();

        internal override void ResetClone() { base.ResetClone(); OneShots = new(); playing = false; }
    }

    public partial class AudioLowPassFilter : Behaviour
    {
        /// <summary>
        /// The filter's settings are stored only, and nothing is filtered here, unlike Unity, which
        /// filters the source's sound.
        /// </summary>
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
        public AnimationCurve customCutoffCurve;
    }

    public partial class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float highpassResonanceQ = 1f;
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        public AudioMixerGroup outputAudioMixerGroup;
    }

    public partial class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer;
    }
}
