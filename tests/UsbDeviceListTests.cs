using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GenericHid;
using Xunit;

public class UsbDeviceListTests
{
    // Writes the stand-in's device file, one device a line, and points SETUPAPI_DEVICES at it.
    static void UseDevices(params string[] devices)
    {
        string path = Path.Combine(Path.GetTempPath(), "usb-device-list-tests.txt");
        File.WriteAllLines(path, devices);
        Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", path);
    }

    // Shows the dialog, runs act from its message loop, and returns whether act closed it. What
    // act throws is thrown here, after the dialog is closed.
    static bool ShowAndClose(UsbDeviceList form, Action<UsbDeviceList> act)
    {
        bool closedByAct = false;
        Exception thrown = null;
        form.Shown += (sender, e) => form.BeginInvoke((Action)(() =>
        {
            try { act(form); } catch (Exception ex) { thrown = ex; }
            closedByAct = form.IsDisposed || !form.Visible;
            if (!closedByAct)
                form.Close();
        }));
        form.ShowDialog();
        if (thrown != null)
            throw thrown;
        return closedByAct;
    }

    static T Find<T>(Form form, string name) where T : Control
    {
        return (T)form.Controls.Find(name, true)[0];
    }

    // Raises a protected event method of the control, as Windows Forms does for real input.
    static void Raise(Control control, string method, EventArgs e)
    {
        try
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }
        catch (TargetInvocationException ex) when (ex.InnerException is ObjectDisposedException)
        {
            // Mono's grid goes on after the handler has disposed the form.
        }
    }

    // The grid's rows as "VID|PID|REV|INFOR|SERVICE", the row for a new entry left out.
    static string[] Rows(DataGridView grid)
    {
        return grid.Rows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow)
            .Select(row => string.Join("|", row.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value.ToString()))).ToArray();
    }

    [Fact]
    public void OpenListsThePresentDevices()
    {
        UseDevices("USB\\VID_046D&PID_C52B&REV_1201\tHidUsb\tPort_#0002.Hub_#0001",
            "usb\\vid_1234&pid_5678&rev_0100\tUSBSTOR\tPort_#0003.Hub_#0001",
            "USB\\VID_8087&PID_0A2B&REV_0001\t\tPort_#0007.Hub_#0001");
        string[] rows = null;
        ShowAndClose(new UsbDeviceList(new string[5]), form => rows = Rows(Find<DataGridView>(form, "gv_data")));
        Assert.Equal(new[] {
            "046D|C52B|1201|Port_#0002.Hub_#0001|HidUsb",
            "1234|5678|0100|Port_#0003.Hub_#0001|USBSTOR",
            "8087|0A2B|0001|Port_#0007.Hub_#0001|" }, rows);

        Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", Path.Combine(Path.GetTempPath(), "no-such-device-file"));
        ShowAndClose(new UsbDeviceList(new string[5]), form => rows = Rows(Find<DataGridView>(form, "gv_data")));
        Assert.Empty(rows);
    }

    [Theory]
    [InlineData("Select(S)")]
    [InlineData("double-click")]
    [InlineData("Enter")]
    [InlineData("S")]
    public void SelectWritesTheCurrentRowsVidAndPid(string trigger)
    {
        void Select(UsbDeviceList form)
        {
            DataGridView grid = Find<DataGridView>(form, "gv_data");
            if (trigger == "Select(S)")
                Find<Button>(form, "btn_select").PerformClick();
            else if (trigger == "double-click")
                Raise(grid, "OnDoubleClick", EventArgs.Empty);
            else
                Raise(grid, "OnKeyDown", new KeyEventArgs(trigger == "Enter" ? Keys.Enter : Keys.S));
        }

        // With no device listed there is nothing to choose: the dialog stays open.
        UseDevices();
        string[] info = new string[5];
        Assert.False(ShowAndClose(new UsbDeviceList(info), Select));
        Assert.Equal(new string[5], info);

        UseDevices("USB\\VID_046D&PID_C52B&REV_1201\tHidUsb\tPort_#0002.Hub_#0001",
            "USB\\VID_0781&PID_5567&REV_0100\tUSBSTOR\tPort_#0003.Hub_#0001");
        Assert.True(ShowAndClose(new UsbDeviceList(info), form =>
        {
            DataGridView grid = Find<DataGridView>(form, "gv_data");
            grid.CurrentCell = grid.Rows[1].Cells[0];
            Select(form);
        }));
        Assert.Equal(new[] { "0781", "5567", null, null, null }, info);
    }

    [Fact]
    public void EscapeClosesAndLeavesTheArray()
    {
        UseDevices("USB\\VID_046D&PID_C52B&REV_1201\tHidUsb\tPort_#0002.Hub_#0001");
        string[] info = { "a", "b", "c", "d", "e" };
        bool closed = ShowAndClose(new UsbDeviceList(info), form => Raise(Find<DataGridView>(form, "gv_data"), "OnKeyDown", new KeyEventArgs(Keys.Escape)));
        Assert.True(closed);
        Assert.Equal(new[] { "a", "b", "c", "d", "e" }, info);
    }

    [Theory]
    [InlineData("Reset(R)")]
    [InlineData("R")]
    public void ResetShowsTheDevicesPresentNow(string trigger)
    {
        UseDevices("USB\\VID_046D&PID_C52B&REV_1201\tHidUsb\tPort_#0002.Hub_#0001");
        string[] info = new string[5];
        string[] rows = null;
        ShowAndClose(new UsbDeviceList(info), form =>
        {
            DataGridView grid = Find<DataGridView>(form, "gv_data");
            UseDevices("USB\\VID_0781&PID_5567&REV_0100\tUSBSTOR\tPort_#0003.Hub_#0001",
                "USB\\VID_046D&PID_C52B&REV_1201\tHidUsb\tPort_#0002.Hub_#0001");
            if (trigger == "Reset(R)")
                Find<Button>(form, "btn_getdevice").PerformClick();
            else
                Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.R));
            rows = Rows(grid);
            Find<Button>(form, "btn_select").PerformClick();
        });
        Assert.Equal(new[] {
            "0781|5567|0100|Port_#0003.Hub_#0001|USBSTOR",
            "046D|C52B|1201|Port_#0002.Hub_#0001|HidUsb" }, rows);
        Assert.Equal(new[] { "0781", "5567", null, null, null }, info);
    }
}
