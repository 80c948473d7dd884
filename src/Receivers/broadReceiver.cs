/*
 * Collects Bluetooth discovery and media-button broadcasts and turns each into a short toast.
 * Found devices are kept in a dictionary keyed by hardware address, created lazily on first access
 * through foundDevices. Found-device and media-button broadcasts are also forwarded as events:
 * DeviceFound uses the address string as sender, and MediaButton uses the KeyEvent.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace LORVIRIO
{
    [BroadcastReceiver(Enabled = true)]
    public class broadReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Backing store created on demand by foundDevices; keys are device addresses, so a device
        /// reported repeatedly is stored once.
        /// </summary>
        Dictionary<string, BluetoothDevice> _foundDevices { get; set; }
        public Dictionary<string, BluetoothDevice> foundDevices
        {
            get
            {
                if (_foundDevices == null)
                {
                    _foundDevices = new Dictionary<string, BluetoothDevice>();
                }
                return _foundDevices;
            }
        }
        public string ComponentName => Class.Name;

        public event EventHandler DeviceFound;
        public event EventHandler DiscoveryEnded;
        public event EventHandler MediaButton;

        /// <summary>
        /// Every case sets message, and the method ends in one toast; unrecognised actions show the
        /// raw action string.
        /// </summary>
        public override void OnReceive(Context context, Intent intent)
        {
            string message = "";
            switch (intent.Action)
            {
                case BluetoothAdapter.ActionDiscoveryStarted:
                    message = "Discovery started";
                    break;
                case BluetoothAdapter.ActionDiscoveryFinished:
                    message = "Discovery finished";
                    break;
                case BluetoothDevice.ActionFound:
                    BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                    // The first instance seen for an address is kept and later broadcasts don't
                    // replace it, yet DeviceFound still fires on each one.
                    if (!foundDevices.ContainsKey(device.Address))
                    {
                        foundDevices.Add(device.Address, device);
                    }
                    DeviceFound(device.Address, null);
                    message = $"Device found: {device.Name}";
                    break;
                case Intent.ActionMediaButton:
                    KeyEvent keyevent = (KeyEvent)intent.GetParcelableExtra(Intent.ExtraKeyEvent);
                    // The null-conditional invoke means media button broadcasts need no
                    // subscriber.
                    MediaButton?.Invoke(keyevent, null);
                    message = $"Media button: {keyevent}";
                    break;
                default:
                    message = intent.Action.ToString();
                    break;
            }
            Toast.MakeText(context, message, ToastLength.Short).Show();
        }
    }
}
