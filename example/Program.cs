using System;
using GenericHid;

// Plays the caller: opens the dialog, then prints the VID and PID it wrote into the array.
static class Program
{
    [STAThread]
    static void Main()
    {
        string[] info = new string[5];
        new UsbDeviceList(info).ShowDialog();
        Console.WriteLine("VID=" + info[0] + " PID=" + info[1]);
    }
}
