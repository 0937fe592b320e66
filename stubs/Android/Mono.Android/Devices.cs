// Stand-in for the device parts of Mono.Android the app calls: a Bluetooth adapter that is on and
// finds no classic devices, location that is on, audio with only the built-in speaker and a
// media player that plays nothing but reports its prepare and seek, and the named constants.
using System;
using System.Threading;

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
        }
    }
}

namespace Android.Provider
{
    public sealed class Settings : Java.Lang.Object
    {
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Resource ids here are the app's own constants: there are no library ids to update.</summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Bluetooth
{
    using Java.IO;

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public bool IsEnabled => true;

        public bool CancelDiscovery() => true;

        public BluetoothServerSocket ListenUsingRfcommWithServiceRecord(string name, Java.Util.UUID uuid) => new BluetoothServerSocket();
    }

    /// <summary>A classic device; none is ever in range, so no socket to one connects.</summary>
    public sealed class BluetoothDevice : Java.Lang.Object
    {
        BluetoothDevice() { }

        public string Address { get; }
        public string Name { get; }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        internal BluetoothSocket(BluetoothDevice device) { RemoteDevice = device; }

        public BluetoothDevice RemoteDevice { get; }
        public System.IO.Stream InputStream => throw new IOException("socket not connected");
        public System.IO.Stream OutputStream => throw new IOException("socket not connected");

        public void Connect() => throw new IOException("read failed, socket might closed or timeout");
        public void Close() { }
    }

    /// <summary>Listens until closed: no device ever connects, so Accept ends only by Close, with an IOException.</summary>
    public sealed class BluetoothServerSocket : Java.Lang.Object
    {
        readonly ManualResetEventSlim closed = new ManualResetEventSlim();

        public BluetoothSocket Accept()
        {
            closed.Wait();
            throw new IOException("socket closed");
        }

        public void Close() => closed.Set();
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        /// <summary>Location is on, unless the setting ANDROID_LOCATION=off started the phone with it off
        /// (the location settings screen turns it on).</summary>
        public virtual bool IsProviderEnabled(string provider) => Environment.GetEnvironmentVariable("ANDROID_LOCATION") != "off";
    }
}

namespace Android.Media
{
    public enum AudioDeviceType
    {
        BuiltinSpeaker = 2, WiredHeadset = 3, WiredHeadphones = 4, BluetoothSco = 7, BluetoothA2dp = 8,
        UsbDevice = 11, UsbAccessory = 12, UsbHeadset = 22, BleHeadset = 26, BleSpeaker = 27, BleBroadcast = 30
    }

    [Flags]
    public enum GetDevicesTargets { Outputs = 2 }

    public sealed class AudioDeviceInfo : Java.Lang.Object
    {
        internal AudioDeviceInfo(AudioDeviceType type) { Type = type; }
        public AudioDeviceType Type { get; }
    }

    /// <summary>The host's audio: its only output is the built-in speaker.</summary>
    public class AudioManager : Java.Lang.Object
    {
        public AudioDeviceInfo[] GetDevices(GetDevicesTargets flags) =>
            flags.HasFlag(GetDevicesTargets.Outputs) ? new[] { new AudioDeviceInfo(AudioDeviceType.BuiltinSpeaker) } : new AudioDeviceInfo[0];
    }

    /// <summary>A player that plays nothing: Prepare raises Prepared, SeekTo raises SeekComplete.</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        public event EventHandler Prepared;
        public event EventHandler SeekComplete;

        public static MediaPlayer Create(Content.Context context, int resid) => new MediaPlayer();

        public virtual void Prepare() => Prepared?.Invoke(this, EventArgs.Empty);
        public virtual void SeekTo(int msec) => SeekComplete?.Invoke(this, EventArgs.Empty);
        public virtual void Start() { }
        public virtual void Stop() { }
        public virtual void SetVolume(float leftVolume, float rightVolume) { }
    }
}
