/*
 * Wires three buttons to Bluetooth work: a classic discovery, a timed Bluetooth LE scan, and a
 * listing of bonded devices followed by a headset profile proxy request. A broadReceiver is
 * registered in OnCreate for discovery, found-device and media-button broadcasts. It reports found
 * devices back through its DeviceFound event and is unregistered in OnDestroy. The nested listener
 * receives the headset proxy, keeps the first matching connected device, and raises its own event
 * so the activity can query audio state. Both scan paths first call setupBTAdapter, which asks for
 * Bluetooth to be enabled and for coarse location permission.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Widget;
using Android.OS;
using Android.Bluetooth;
using Android.Views;
using Java.Lang;
using Android.Runtime;

namespace LORVIRIO
{
    [Activity(Label = "LORVIRIO", MainLauncher = true, Icon = "@mipmap/icon")]
    public class MainActivity : Activity, BluetoothAdapter.ILeScanCallback
    {
        /// <summary>
        /// Scan length in milliseconds; 10000 gives a 10-second LE scan, used both for the awaited
        /// delay and for the posted stop.
        /// </summary>
        private static readonly long SCAN_PERIOD = 10000;
        broadReceiver brRec { get; set; }
        /// <summary>
        /// These view properties call FindViewById on every access, so they only resolve after
        /// SetContentView has run in OnCreate.
        /// </summary>
        Button searchBT => FindViewById<Button>(Resource.Id.searchBT);
        Button searchBLE => FindViewById<Button>(Resource.Id.searchBLE);
        Button connectHS => FindViewById<Button>(Resource.Id.connectHS);
        EditText editTxt => FindViewById<EditText>(Resource.Id.txtLog);
        /// <summary>
        /// Read from the default adapter on each access; it is null on devices without Bluetooth.
        /// </summary>
        BluetoothAdapter btAdap => BluetoothAdapter.DefaultAdapter;
        Handler mHandler { get; set; }
        bool LEScanning { get; set; }
        BTSrvListener btListener { get; set; }

        /// <summary>
        /// Receives the headset profile proxy requested in sendBTCommand; the platform calls
        /// OnServiceConnected once the proxy is bound.
        /// </summary>
        protected class BTSrvListener : Java.Lang.Object, IBluetoothProfileServiceListener
        {
            public event EventHandler DeviceFound;
            public void OnServiceConnected([GeneratedEnum] ProfileType profile, IBluetoothProfile proxy)
            {
                // The first connected device whose name contains the marker text, on the Headset
                // profile, is stored along with the proxy cast to BluetoothHeadset. DeviceFound
                // then fires with that device as sender, and break stops any further matches.
                foreach (var device in proxy.ConnectedDevices)
                {
                    if (device.Name.Contains("TREKZ") && profile == ProfileType.Headset)
                    {
                        btDev = device;
                        btHS = (BluetoothHeadset)proxy;
                        DeviceFound(device, null);
                        break;
                    }
                }
            }

            /// <summary>
            /// Null until OnServiceConnected finds a match; both properties are assigned before
            /// DeviceFound is raised.
            /// </summary>
            public BluetoothDevice btDev { get; set; }
            public BluetoothHeadset btHS { get; set; }

            public void OnServiceDisconnected([GeneratedEnum] ProfileType profile)
            {   
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.Main);
            
            searchBT.Click += (sender, e) => { checkBT(); };
            searchBLE.Click += (sender, e) => { checkBLE(); };
            connectHS.Click += (sender, e) => { sendBTCommand();  };

            editTxt.TextAlignment = TextAlignment.ViewStart;

            LEScanning = false;

            // Created on the UI thread here, so callbacks posted through it in checkBLE run on
            // that thread.
            mHandler = new Handler();

            brRec = new broadReceiver();
            brRec.DeviceFound += BrRec_DeviceFound;
            
            // One receiver instance is registered with four separate filters, and the single
            // UnregisterReceiver call in OnDestroy removes all of them.
            RegisterReceiver(brRec, new IntentFilter(BluetoothDevice.ActionFound));
            RegisterReceiver(brRec, new IntentFilter(BluetoothAdapter.ActionDiscoveryStarted));
            RegisterReceiver(brRec, new IntentFilter(BluetoothAdapter.ActionDiscoveryFinished));
            RegisterReceiver(brRec, new IntentFilter(Intent.ActionMediaButton));

            btListener = new BTSrvListener();
            btListener.DeviceFound += BtListener_DeviceFound;
        }

        private void BleCallback_LEDeviceFound(object sender, EventArgs e)
        {
            BluetoothDevice btDev = sender as BluetoothDevice;
            Toast.MakeText(this, $"LE found: {btDev.Name}", ToastLength.Short).Show();
        }
        
        /// <summary>
        /// The sender is the address string raised by broadReceiver, and the receiver adds the
        /// entry before raising the event, so the key is present.
        /// </summary>
        private void BrRec_DeviceFound(object sender, EventArgs e)
        {
            BluetoothDevice dev = brRec.foundDevices[sender.ToString()];           
        }
        
        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            UnregisterReceiver(brRec);
        }

        /// <summary>
        /// Launches the system enable-Bluetooth request and, if coarse location is not granted, a
        /// permission request. Both are asynchronous, so the caller's IsEnabled check sees the
        /// state from before the user answers.
        /// </summary>
        private void setupBTAdapter()
        {
            if (btAdap != null)
            {
                const int REQUEST_ENABLE_BT = 1;

                var enableBTIntent = new Android.Content.Intent(BluetoothAdapter.ActionRequestEnable);
                this.StartActivityForResult(enableBTIntent, REQUEST_ENABLE_BT);

                if (this.CheckSelfPermission(Android.Manifest.Permission.AccessCoarseLocation) != Android.Content.PM.Permission.Granted)
                {
                    const int REQUEST_LOCAT = 1;
                    string[] perms = { Android.Manifest.Permission.AccessCoarseLocation };
                    this.RequestPermissions(perms, REQUEST_LOCAT);
                }

            }
        }

        public void checkBT()
        {
            setupBTAdapter();

            if (btAdap.IsEnabled)
            {
                // Cancelling a running discovery first lets StartDiscovery begin a fresh inquiry.
                if (btAdap.IsDiscovering)
                {
                    btAdap.CancelDiscovery();
                }

                btAdap.StartDiscovery();

                connectHS.Enabled = true;
            }
        }

        public async void checkBLE()
        {
            setupBTAdapter();

            if (btAdap.IsEnabled)
            {
                // When a scan is already flagged as running, a stop is posted for SCAN_PERIOD
                // later that clears the flag and refreshes the options menu.
                if (LEScanning)
                {
                    mHandler.PostDelayed(()=> {
                        LEScanning = false;
                        btAdap.StopLeScan(this);
                        InvalidateOptionsMenu();
                    }, SCAN_PERIOD);
                }

                // StartLeScan returns false if the scan cannot start. On success, the method
                // awaits SCAN_PERIOD without blocking the UI thread and then stops the scan, while
                // results arrive through OnLeScan.
                if (btAdap.StartLeScan(this))
                {
                    Toast.MakeText(this, "Starting LE scan", ToastLength.Short).Show();
                    LEScanning = true;
                    await Task.Delay((int)SCAN_PERIOD);
                    btAdap.StopLeScan(this);
                    Toast.MakeText(this, "LE scan finished", ToastLength.Short).Show();
                }
            }
        }

        /// <summary>
        /// Rebuilds the log text with each bonded device name followed by its service UUIDs, then
        /// requests the headset proxy. A true result only means the request was accepted; the proxy
        /// arrives later in BTSrvListener. Any exception is shown as a toast.
        /// </summary>
        private async void sendBTCommand()
        {

            try
            {
                editTxt.Text = "";
                foreach (var oBond in btAdap.BondedDevices)
                {
                    editTxt.Text += $"*** {oBond.Name} ***{System.Environment.NewLine}";

                    foreach (var oUUID in oBond.GetUuids())
                    {
                        editTxt.Text += $"{oUUID} {System.Environment.NewLine}";
                    }
                }

                if (btAdap.GetProfileProxy(this, btListener, ProfileType.Headset))
                {
                    Toast.MakeText(this, "Connected", ToastLength.Short).Show();
                }
                
            }
            catch (System.Exception e)
            {
                Toast.MakeText(this, e.Message, ToastLength.Short).Show();
            }

        }
        
        /// <summary>
        /// Runs after BTSrvListener has stored the matching device and headset proxy, so both are
        /// set here.
        /// </summary>
        private void BtListener_DeviceFound(object sender, EventArgs e)
        {
            if (btListener.btHS.IsAudioConnected(btListener.btDev))
            {
                Toast.MakeText(this, "Audio connected", ToastLength.Short).Show();
            }
        }

        /// <summary>
        /// Adapter callback for each LE scan result, which may repeat for the same device; it
        /// forwards the device to show its name in a toast.
        /// </summary>
        public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            BleCallback_LEDeviceFound(device, null); 
        }
    }
}
