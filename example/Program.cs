// The phone's part, for trying LORVIRIO without a phone: puts the devices of a file in range, launches MainActivity,
// then taps the view that each line of standard input names ("media" presses the headset's media button).
using System;
using System.IO;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Views;
using Android.Widget;
using LORVIRIO;

// Each line is one device in the NAME|ADDRESS|FLAGS|UUIDS form that PutInRange reads.
foreach (var line in File.ReadAllLines(args[0]))
{
    // Blank lines and lines whose first character is # are skipped, so an indented # line still
    // counts as a device.
    if (line.Trim() != "" && !line.StartsWith("#"))
    {
        BluetoothAdapter.DefaultAdapter.PutInRange(line);
    }
}
var activity = Activity.Launch(typeof(MainActivity).Assembly);
var log = activity.FindViewById<EditText>(Resource.Id.txtLog);
var shown = log.Text;
string input;
while ((input = Console.ReadLine()?.Trim()) != null)
{
    // "media" names no field, so this lookup gives null for it and the media check has to come
    // first.
    var id = typeof(Resource.Id).GetField(input);
    if (input == "media")
    {
        Context.Broadcast(new Intent(Intent.ActionMediaButton).PutExtra(Intent.ExtraKeyEvent, new KeyEvent(Keycode.MediaPlayPause)));
    }
    else if (id == null)
    {
        Console.WriteLine($"No view {input}");
    }
    else if (!activity.FindViewById<View>((int)id.GetValue(null)).Tap())
    {
        Console.WriteLine($"{input} is disabled");
    }
    // Prints the whole log again whenever it changes, not only the new part.
    if (log.Text != shown)
    {
        shown = log.Text;
        Console.Write(shown);
    }
}
activity.Close();
Console.WriteLine("MainActivity closed (OnDestroy)");
