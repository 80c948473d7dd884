// A plain stand-in for Mono.Android, the Android platform, and for the phone's Bluetooth radio: only the members
// that LORVIRIO calls, plus the host-side calls (Launch, Close, Tap, Broadcast, PutInRange) that the example and
// tests use to do the phone's part. Toasts go to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Java.Lang
{
    public class Object
    {
        /// <summary>
        /// This gives a .NET Type, whereas Java.Lang.Object.Class on the platform gives a
        /// Java.Lang.Class.
        /// </summary>
        public Type Class => GetType();
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        }
    }
}

namespace Android.Runtime
{
    public class GeneratedEnumAttribute : Attribute
    {
    }

    public class ResourceDesignerAttribute(string fullName) : Attribute
    {
        public string FullName => fullName;
        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// This empty body does nothing, while Xamarin's version updates the resource ids.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public class Handler
    {
        /// <summary>
        /// The action runs on a thread-pool thread after the delay, not on the Handler's looper
        /// thread as on Android.
        /// </summary>
        public void PostDelayed(Action action, long delayMillis) => Task.Delay((int)delayMillis).ContinueWith(t => action());
    }

    public class ParcelUuid : Java.Lang.Object
    {
        internal string Uuid;

        public override string ToString() => Uuid;
    }

    // The main thread's queue: what the platform posts runs once the current tap has been handled.
    internal static class Looper
    {
        static readonly Queue<Action> queue = new();

        internal static void Post(Action action) => queue.Enqueue(action);

        internal static void Run()
        {
            while (queue.Count > 0)
            {
                queue.Dequeue()();
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Granted,
        Denied
    }
}

namespace Android.Content
{
    public class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class Intent(string action)
    {
        public const string ActionMediaButton = "android.intent.action.MEDIA_BUTTON";
        public const string ExtraKeyEvent = "android.intent.extra.KEY_EVENT";
        readonly Dictionary<string, Java.Lang.Object> extras = new();

        public string Action => action;

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            extras[name] = value;
            return this;
        }

        public Java.Lang.Object GetParcelableExtra(string name) => extras.GetValueOrDefault(name);
    }

    public class IntentFilter(string action)
    {
        internal string Action => action;
    }

    public class Context
    {
        static readonly List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> registered = new();

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => registered.Add((receiver, filter, this));

        public void UnregisterReceiver(BroadcastReceiver receiver) => registered.RemoveAll(r => r.receiver == receiver);

        public static void Broadcast(Intent intent)
        {
            foreach (var r in registered.Where(r => r.filter.Action == intent.Action).ToList())
            {
                r.receiver.OnReceive(r.context, intent);
            }
        }
    }
}

namespace Android.App
{
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
    }

    public class Activity : Context
    {
        readonly Dictionary<int, View> views = new();
        readonly HashSet<string> granted = new();

        public static Activity Launch(Assembly app)
        {
            var activity = (Activity)Activator.CreateInstance(app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));
            // OnStart is skipped here, unlike the platform lifecycle, which calls it between
            // OnCreate and OnResume. Close likewise calls only OnDestroy, without OnPause or
            // OnStop.
            activity.OnCreate(null);
            activity.OnResume();
            return activity;
        }

        public void Close() => OnDestroy();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public void SetContentView(int layoutResId)
        {
            var app = GetType().Assembly;
            var resource = app.GetType(app.GetCustomAttribute<ResourceDesignerAttribute>().FullName);
            var name = resource.GetNestedType("Layout").GetFields().First(f => (int)f.GetValue(null) == layoutResId).Name;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            foreach (var e in XDocument.Load(Path.Combine(Path.GetDirectoryName(app.Location), "Resources", "layout", name + ".axml")).Descendants())
            {
                var id = (string)e.Attribute(android + "id");
                if (id != null)
                {
                    var view = (View)Activator.CreateInstance(typeof(View).Assembly.GetType("Android.Widget." + e.Name.LocalName));
                    view.Enabled = (string)e.Attribute(android + "enabled") != "false";
                    views[(int)resource.GetNestedType("Id").GetField(id.Split('/')[1]).GetValue(null)] = view;
                }
            }
        }

        public T FindViewById<T>(int id) where T : View => (T)views.GetValueOrDefault(id);

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            // Bluetooth is switched on at once, with no dialog and no OnActivityResult callback.
            if (intent.Action == BluetoothAdapter.ActionRequestEnable)
            {
                BluetoothAdapter.DefaultAdapter.IsEnabled = true;
            }
        }

        public Permission CheckSelfPermission(string permission) => granted.Contains(permission) ? Permission.Granted : Permission.Denied;

        /// <summary>
        /// Every permission is granted at once, with no dialog and no OnRequestPermissionsResult
        /// callback as Android gives.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            foreach (var permission in permissions)
            {
                Console.WriteLine($"Permission granted: {permission}");
                granted.Add(permission);
            }
        }

        /// <summary>
        /// This empty body differs from Android, which rebuilds the options menu.
        /// </summary>
        public void InvalidateOptionsMenu()
        {
        }
    }
}

namespace Android.Views
{
    public enum TextAlignment
    {
        ViewStart = 5
    }

    public enum Keycode
    {
        MediaPlayPause = 85
    }

    public class KeyEvent(Keycode keyCode) : Java.Lang.Object
    {
        /// <summary>
        /// This shows only the key code, while the platform's KeyEvent text also lists the action
        /// and other fields.
        /// </summary>
        public override string ToString() => $"KeyEvent {{ keyCode={keyCode} }}";
    }

    public class View
    {
        public event EventHandler Click;
        public bool Enabled { get; set; }
        public TextAlignment TextAlignment { get; set; }

        public bool Tap()
        {
            if (Enabled)
            {
                Click?.Invoke(this, EventArgs.Empty);
                Looper.Run();
            }
            return Enabled;
        }
    }
}

namespace Android.Widget
{
    public class Button : View
    {
    }

    public class EditText : View
    {
        public string Text { get; set; } = "";
    }

    public enum ToastLength
    {
        Short
    }

    public class Toast
    {
        string text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };

        public void Show() => Console.WriteLine(text);
    }
}

namespace Android.Bluetooth
{
    public enum ProfileType
    {
        Headset = 1
    }

    public interface IBluetoothProfile
    {
        IList<BluetoothDevice> ConnectedDevices { get; }
    }

    public interface IBluetoothProfileServiceListener
    {
        void OnServiceConnected(ProfileType profile, IBluetoothProfile proxy);
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        internal string[] Flags, Uuids;

        public string Name { get; internal set; }
        public string Address { get; internal set; }

        public ParcelUuid[] GetUuids() => Uuids.Length == 0 ? null : Uuids.Select(u => new ParcelUuid { Uuid = u }).ToArray();
    }

    public class BluetoothHeadset : Java.Lang.Object, IBluetoothProfile
    {
        public IList<BluetoothDevice> ConnectedDevices => BluetoothAdapter.DefaultAdapter.InRange("headset");

        public bool IsAudioConnected(BluetoothDevice device) => device.Flags.Contains("audio");
    }

    public class BluetoothAdapter
    {
        public const string ActionDiscoveryStarted = "android.bluetooth.adapter.action.DISCOVERY_STARTED";
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        readonly List<BluetoothDevice> inRange = new();
        readonly HashSet<ILeScanCallback> leScans = new();

        public interface ILeScanCallback
        {
            void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
        }

        public static BluetoothAdapter DefaultAdapter { get; set; } = new BluetoothAdapter();
        public bool IsEnabled { get; internal set; }
        public bool IsDiscovering { get; private set; }
        public ICollection<BluetoothDevice> BondedDevices => InRange("bonded");

        internal List<BluetoothDevice> InRange(string flag) => inRange.Where(d => d.Flags.Contains(flag)).ToList();

        // NAME|ADDRESS|FLAGS|UUIDS: FLAGS from classic, le, bonded, headset, audio; both split by spaces.
        public void PutInRange(string line)
        {
            var f = (line + "|||").Split('|');
            inRange.Add(new BluetoothDevice { Name = f[0], Address = f[1], Flags = f[2].Split(' '), Uuids = f[3].Split(' ', StringSplitOptions.RemoveEmptyEntries) });
        }

        /// <summary>
        /// The whole discovery runs and every broadcast is delivered before this method returns,
        /// whereas real discovery is asynchronous.
        /// </summary>
        public void StartDiscovery()
        {
            IsDiscovering = true;
            Context.Broadcast(new Intent(ActionDiscoveryStarted));
            foreach (var device in InRange("classic"))
            {
                Context.Broadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, device));
            }
            IsDiscovering = false;
            Context.Broadcast(new Intent(ActionDiscoveryFinished));
        }

        public void CancelDiscovery() => IsDiscovering = false;

        public bool StartLeScan(ILeScanCallback callback)
        {
            leScans.Add(callback);
            foreach (var device in InRange("le"))
            {
                Looper.Post(() =>
                {
                    if (leScans.Contains(callback))
                    {
                        // The signal strength is fixed and the scan record is all zeros for every
                        // device.
                        callback.OnLeScan(device, -60, new byte[62]);
                    }
                });
            }
            return true;
        }

        public void StopLeScan(ILeScanCallback callback) => leScans.Remove(callback);

        public bool GetProfileProxy(Context context, IBluetoothProfileServiceListener listener, ProfileType profile)
        {
            // The proxy is always a BluetoothHeadset, whichever profile is asked for.
            Looper.Post(() => listener.OnServiceConnected(profile, new BluetoothHeadset()));
            return true;
        }
    }
}
