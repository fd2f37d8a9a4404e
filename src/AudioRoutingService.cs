using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Brivovel.Shared
{
    /// <summary>
    /// Routes cloned UI sounds to the game's mixer group, so they follow the game's volume. The
    /// game's mixer group is the one the AudioMan's own AudioSources output to.
    /// </summary>
    public static class AudioRoutingService
    {
        private static AudioMan _audioMan;
        private static Action<string> _logInfo;
        private static Action<string> _logWarning;

        /// <summary>
        /// Info messages are written only while this is on; warnings always.
        /// </summary>
        public static bool DebugLogging { get; set; }

        public static void ConfigureLogging(Action<string> info, Action<string> warning, Action<string> error)
        {
            _logInfo = info;
            _logWarning = warning;
        }

        public static void OnAudioManAwake(AudioMan audioMan)
        {
            _audioMan = audioMan;
            if (DebugLogging) _logInfo?.Invoke("[AudioRouting] AudioMan registered.");
        }

        /// <summary>
        /// Every AudioSource under root, inactive ones too, that has no output mixer group is
        /// routed to the game's mixer group. Sources that already have a group keep it.
        /// </summary>
        public static void Process(GameObject root)
        {
            AudioMixerGroup gameGroup = FindGameMixerGroup();
            if (gameGroup == null)
            {
                _logWarning?.Invoke("[AudioRouting] No game mixer group yet; sounds under " + root.name + " keep their output.");
                return;
            }

            int routed = 0;
            foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.outputAudioMixerGroup != null) continue;
                source.outputAudioMixerGroup = gameGroup;
                routed++;
            }

            if (DebugLogging) _logInfo?.Invoke("[AudioRouting] Routed " + routed + " AudioSource(s) under " + root.name + ".");
        }

        private static AudioMixerGroup FindGameMixerGroup()
        {
            if (_audioMan == null) return null;
            foreach (AudioSource source in _audioMan.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.outputAudioMixerGroup != null) return source.outputAudioMixerGroup;
            }
            return null;
        }
    }
}
