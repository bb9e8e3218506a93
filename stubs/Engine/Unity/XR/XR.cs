// Stand-in for UnityEngine.XR and XR Management: no headset and no controllers unless EngineXR connects a device (as a test would).
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye = 0, RightEye = 1, CenterEye = 2, Head = 3, LeftHand = 4, RightHand = 5, GameController = 6, TrackingReference = 7, HardwareTracker = 8 }

    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0, HeadMounted = 1, Camera = 2, HeldInHand = 4, HandTracking = 8, EyeTracking = 16, TrackedDevice = 32,
        Controller = 64, TrackingReference = 128, Left = 256, Right = 512, Simulated6DOF = 1024,
    }

    public struct InputFeatureUsage<T>
    {
        public string name { get; }
        public InputFeatureUsage(string usageName) { name = usageName; }
    }

    public static class CommonUsages
    {
        public static InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
    }

    public struct HapticCapabilities
    {
        public uint numChannels { get; internal set; }
        public bool supportsImpulse { get; internal set; }
        public bool supportsBuffer { get; internal set; }
    }

    /// <summary>A device handle; valid only for a device EngineXR connected.</summary>
    public struct InputDevice : IEquatable<InputDevice>
    {
        internal EngineXR.Device m_Device;
        public bool isValid => m_Device != null && m_Device.connected;
        public string name => m_Device?.name;
        public InputDeviceCharacteristics characteristics => m_Device?.characteristics ?? InputDeviceCharacteristics.None;

        bool TryGet<T>(InputFeatureUsage<T> usage, out T value)
        {
            value = default;
            if (!isValid || !m_Device.values.TryGetValue(usage.name, out var v) || !(v is T t)) return false;
            value = t;
            return true;
        }
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => TryGet(usage, out value);
        public bool TryGetHapticCapabilities(out HapticCapabilities capabilities)
        {
            // Here any valid device reports one haptic channel with impulse support, whatever the
            // device is, whereas Unity reports what the device itself supports.
            capabilities = new HapticCapabilities { numChannels = isValid ? 1u : 0u, supportsImpulse = isValid };
            return isValid;
        }
        /// <summary>
        /// The channel is ignored here, and the impulse is only added to the device's impulses
        /// list, where Unity passes it on to the device.
        /// </summary>
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            if (!isValid) return false;
            m_Device.impulses.Add((amplitude, duration));
            return true;
        }
        public bool Equals(InputDevice other) => m_Device == other.m_Device;
        public override bool Equals(object obj) => obj is InputDevice d && Equals(d);
        public override int GetHashCode() => m_Device?.GetHashCode() ?? 0;
    }

    public static class InputDevices
    {
        public static event Action<InputDevice> deviceConnected;
        public static event Action<InputDevice> deviceDisconnected;
        internal static void RaiseConnected(InputDevice d) => deviceConnected?.Invoke(d);
        internal static void RaiseDisconnected(InputDevice d) => deviceDisconnected?.Invoke(d);

        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            var want = node == XRNode.LeftHand ? InputDeviceCharacteristics.Left | InputDeviceCharacteristics.HeldInHand
                : node == XRNode.RightHand ? InputDeviceCharacteristics.Right | InputDeviceCharacteristics.HeldInHand
                : node == XRNode.Head || node == XRNode.CenterEye ? InputDeviceCharacteristics.HeadMounted : (InputDeviceCharacteristics)uint.MaxValue;
            var list = new List<InputDevice>();
            GetDevicesWithCharacteristics(want, list);
            return list.Count > 0 ? list[0] : default;
        }
        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices)
        {
            inputDevices.Clear();
            foreach (var d in EngineXR.devices)
                if (d.connected && (d.characteristics & desiredCharacteristics) == desiredCharacteristics) inputDevices.Add(new InputDevice { m_Device = d });
        }
        public static void GetDevices(List<InputDevice> inputDevices) => GetDevicesWithCharacteristics(InputDeviceCharacteristics.None, inputDevices);
    }

    public static class XRSettings
    {
        public static bool isDeviceActive => EngineXR.headsetActive;
        /// <summary>
        /// enabled only stores the value here, whereas in Unity setting it turns XR rendering on or
        /// off.
        /// </summary>
        public static bool enabled { get; set; }
        public static string loadedDeviceName => isDeviceActive ? "Stand-in headset" : "";
    }

    public static class XRDevice
    {
        /// <summary>The headset's refresh rate; 0 without a headset.</summary>
        public static float refreshRate => EngineXR.headsetActive ? EngineXR.refreshRate : 0f;
    }
}

namespace UnityEngine
{
    using UnityEngine.XR;

    /// <summary>Drives the XR stand-in: connects controllers and sets their buttons and axes; nothing is connected by default.</summary>
    public static class EngineXR
    {
        public sealed class Device
        {
            internal bool connected = true;
            internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
            public string name { get; internal set; }
            public InputDeviceCharacteristics characteristics { get; internal set; }
            /// <summary>Haptic impulses sent to the device (amplitude, duration).</summary>
            public readonly List<(float amplitude, float duration)> impulses = new List<(float, float)>();
            public void Set<T>(InputFeatureUsage<T> usage, T value) => values[usage.name] = value;
        }

        internal static readonly List<Device> devices = new List<Device>();
        public static bool headsetActive;
        public static float refreshRate = 90f;

        static EngineXR() { Engine.Resetting += () => { devices.Clear(); headsetActive = false; refreshRate = 90f; }; }

        public static Device Connect(string name, InputDeviceCharacteristics characteristics)
        {
            var d = new Device { name = name, characteristics = characteristics };
            devices.Add(d);
            InputDevices.RaiseConnected(new InputDevice { m_Device = d });
            return d;
        }
        public static void Disconnect(Device d)
        {
            d.connected = false;
            devices.Remove(d);
            InputDevices.RaiseDisconnected(new InputDevice { m_Device = d });
        }
    }
}

namespace UnityEngine.XR.Management
{
    public abstract partial class XRLoader : ScriptableObject { }

    /// <summary>The XR plug-in manager: with no headset no loader starts.</summary>
    public partial class XRManagerSettings : ScriptableObject
    {
        public XRLoader activeLoader { get; private set; }
        public bool isInitializationComplete { get; private set; }
        public void InitializeLoaderSync()
        {
            if (!EngineXR.headsetActive) return;
            activeLoader = CreateInstance<OpenXR.OpenXRLoader>();
            isInitializationComplete = true;
        }
        /// <summary>
        /// Both bodies are empty here, whereas Unity starts and stops the active loader's
        /// subsystems.
        /// </summary>
        public void StartSubsystems() { }
        public void StopSubsystems() { }
        public void DeinitializeLoader() { activeLoader = null; isInitializationComplete = false; }
    }

    public partial class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings instance;
        public static XRGeneralSettings Instance
        {
            get
            {
                if (instance == null) { instance = CreateInstance<XRGeneralSettings>(); instance.Manager = CreateInstance<XRManagerSettings>(); }
                return instance;
            }
        }
        public XRManagerSettings Manager { get; set; }
    }
}

namespace UnityEngine.XR.OpenXR
{
    public partial class OpenXRLoader : Management.XRLoader { }
}
