// Stand-in for Unity: audio part of the engine surface the game calls (UnityEngine and its packages can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine
{
    public partial class AudioBehaviour : Behaviour
    {
    }
    public sealed partial class AudioListener : AudioBehaviour
    {
    }
    public sealed partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; }
    }
    public enum AudioRolloffMode
    {
        Logarithmic=0,
    }
    public sealed partial class AudioSource : AudioBehaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; }
        public float pitch { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float time { get; set; }
        public bool isPlaying => throw new NotImplementedException();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public void Play() => throw new NotImplementedException();
        public void PlayDelayed(float delay) => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public void PlayOneShot(AudioClip clip) => throw new NotImplementedException();
        public void PlayOneShot(AudioClip clip, float volumeScale) => throw new NotImplementedException();
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => throw new NotImplementedException();
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}
