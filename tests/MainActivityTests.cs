/*
 * Each test launches MainActivity on the stub platform with a fresh default adapter and
 * Console.Out redirected, puts devices in range from stub lines, taps views, and then checks the
 * captured toast lines, the log text or the receiver's state. xUnit builds a new instance per
 * test, so the constructor and Dispose bracket every test. Parallel runs are turned off because
 * the adapter, the console and the registered receivers are all process-wide static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Views;
using Android.Widget;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LORVIRIO.Tests
{
    public class MainActivityTests : IDisposable
    {
        const string Granted = "Permission granted: android.permission.ACCESS_COARSE_LOCATION";
        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        readonly MainActivity activity;

        public MainActivityTests()
        {
            // A new adapter per test stops devices put in range by an earlier test from showing up
            // in this one.
            BluetoothAdapter.DefaultAdapter = new BluetoothAdapter();
            Console.SetOut(output);
            activity = (MainActivity)Activity.Launch(typeof(MainActivity).Assembly);
        }

        public void Dispose()
        {
            activity.Close();
            // Restoring the real console after Close keeps any toast written while closing inside
            // this test's captured output.
            Console.SetOut(console);
        }

        /// <summary>
        /// Empty entries are dropped, so each element is one Console.WriteLine. That includes the
        /// permission-grant line that the stub's RequestPermissions writes.
        /// </summary>
        string[] Toasts => output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// brRec is a non-public instance property of MainActivity, so it can only be reached by
        /// reflection.
        /// </summary>
        broadReceiver Receiver => (broadReceiver)typeof(MainActivity).GetProperty("brRec", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(activity);

        /// <summary>
        /// All devices are put in range before any tap, because stub discovery only reports what is
        /// in range at the moment of the tap.
        /// </summary>
        void Run(string[] devices, params int[] taps)
        {
            foreach (var device in devices)
            {
                BluetoothAdapter.DefaultAdapter.PutInRange(device);
            }
            foreach (var id in taps)
            {
                activity.FindViewById<View>(id).Tap();
            }
        }

        [Fact]
        public void LaunchShowsLayoutAndCloseUnregistersReceiver()
        {
            Assert.All(new[] { Resource.Id.searchBT, Resource.Id.searchBLE, Resource.Id.txtLog }, id => Assert.NotNull(activity.FindViewById<View>(id)));
            Assert.False(activity.FindViewById<Button>(Resource.Id.connectHS).Enabled);
            Context.Broadcast(new Intent(BluetoothAdapter.ActionDiscoveryStarted));
            activity.Close();
            // No second "Discovery started" may appear, which proves Close stopped delivery to the
            // receiver.
            Context.Broadcast(new Intent(BluetoothAdapter.ActionDiscoveryStarted));
            Assert.Equal(new[] { "Discovery started" }, Toasts);
        }

        [Fact]
        public void SearchBTTwiceFindsEachClassicDeviceOnce()
        {
            Run(new[] { "A|01|classic", "B|02|classic bonded", "L|03|le" }, Resource.Id.searchBT, Resource.Id.searchBT);
            var search = new[] { "Discovery started", "Device found: A", "Device found: B", "Discovery finished" };
            // Granted appears only once, ahead of the first search, since the stub keeps the
            // permission after the first request. L is only "le", so StartDiscovery never reports
            // it. Both searches report A and B, yet foundDevices ends with just 01 and 02.
            Assert.Equal(search.Prepend(Granted).Concat(search), Toasts);
            Assert.Equal(new[] { "01", "02" }, Receiver.foundDevices.Keys);
            Assert.True(activity.FindViewById<Button>(Resource.Id.connectHS).Enabled);
        }

        [Fact]
        public void SearchBLEReportsLeDevicesUntilScanPeriodEnds()
        {
            Run(new[] { "C|01|classic", "L1|02|le", "L2|03|le" }, Resource.Id.searchBLE);
            // The scan is ended by a delayed post on a thread-pool thread, so the test polls for
            // up to 15 seconds.
            Assert.True(SpinWait.SpinUntil(() => Toasts.Contains("LE scan finished"), 15000));
            Assert.Equal(new[] { Granted, "Starting LE scan", "LE found: L1", "LE found: L2", "LE scan finished" }, Toasts);
        }

        [Fact]
        public void ConnectHSListsBondedUuidsAndFindsTrekzAudio()
        {
            Run(new[] { "TREKZ Air|01|classic bonded headset audio|u1 u2", "Car|02|bonded|u3", "Phone|03|classic|u4" }, Resource.Id.searchBT, Resource.Id.connectHS);
            var nl = Environment.NewLine;
            // Only the bonded devices are listed (Phone is not), and each UUID is followed by a
            // space and a newline.
            Assert.Equal($"*** TREKZ Air ***{nl}u1 {nl}u2 {nl}*** Car ***{nl}u3 {nl}", activity.FindViewById<EditText>(Resource.Id.txtLog).Text);
            Assert.Equal(new[] { "Connected", "Audio connected" }, Toasts.TakeLast(2));
        }

        [Theory]
        [InlineData("Other|01|bonded headset audio|u1", "TREKZ Air|02|bonded headset|u2", "Connected")]
        [InlineData("Car|01|bonded", "TREKZ Air|02|bonded headset audio|u2", "Object reference not set to an instance of an object.")]
        public void ConnectHSPassesOverOtherHeadsetsAndToastsErrors(string first, string second, string lastToast)
        {
            Run(new[] { first, second }, Resource.Id.searchBT, Resource.Id.connectHS);
            Assert.Equal(lastToast, Toasts.Last());
            Assert.DoesNotContain("Audio connected", Toasts);
        }

        [Fact]
        public void MediaButtonShowsKeyEventAndRaisesEvent()
        {
            var pressed = new List<object>();
            Receiver.MediaButton += (sender, e) => pressed.Add(sender);
            var key = new KeyEvent(Keycode.MediaPlayPause);
            var media = new Intent(Intent.ActionMediaButton).PutExtra(Intent.ExtraKeyEvent, key);
            Context.Broadcast(media);
            Context.Broadcast(media);
            // The handler records its sender, which equals the KeyEvent extra, once per broadcast.
            Assert.Equal(new[] { key, key }, pressed);
            Assert.Equal(new[] { $"Media button: {key}", $"Media button: {key}" }, Toasts);
        }
    }
}
