// Stand-in for Photon Voice's audio input devices (Photon.Voice): DeviceInfo and the device lists of the platform and of Unity's Microphone.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Voice
{
    /// <summary>A microphone: its id and name.</summary>
    public partial struct DeviceInfo
    {
        public DeviceInfo(int id, string name) { IDInt = id; Name = name; }
        public int IDInt { get; }
        public string Name { get; }
    }

    public static partial class Platform
    {
        /// <summary>The platform's microphones: here the ones Unity's Microphone reports, numbered in order.</summary>
        public static IEnumerable<DeviceInfo> CreateAudioInEnumerator(ILogger logger) => new Unity.AudioInEnumerator(logger);
    }
}

namespace Photon.Voice.Unity
{
    /// <summary>Unity's microphones (Microphone.devices), numbered in order.</summary>
    public partial class AudioInEnumerator : IEnumerable<DeviceInfo>
    {
        public AudioInEnumerator(ILogger logger) { }

        public IEnumerator<DeviceInfo> GetEnumerator()
        {
            var names = Microphone.devices;
            for (int i = 0; i < names.Length; i++) yield return new DeviceInfo(i, names[i]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
