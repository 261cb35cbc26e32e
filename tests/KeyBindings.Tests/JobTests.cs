using System.Text.RegularExpressions;

namespace KeyBindings.Tests;

public class JobTests
{
    [Fact]
    public void ListShowsPresentHidDevicesAndWhichAreMonitored()
    {
        using var run = new ProgramRun(Devices.Script, "list");

        Assert.Equal(0, run.WaitForExit());
        // The table wraps its cells at 80 columns, so each row's first line is matched.
        var output = Regex.Replace(run.Output, @" +", " ");
        Assert.Contains("│ 0 │ Stick │ 1209:0001 │ Generic │ Joystick │ 12 │ 1 │ Yes │", output);
        Assert.Contains("│ 1 │ HID │ 1209:0002 │ Generic │ Gamepad │ 10 │ 1 │ Yes │", output);
        Assert.Contains("│ 2 │ Remote │ 1209:0003 │ Consumer │ 0x01 │ 4 │ 0 │ No │", output);
        Assert.DoesNotContain("Late", output);
        Assert.Contains("Found 3 HID device(s), 2 monitored", output);
    }

    [Fact]
    public void ListWithoutDevicesFails()
    {
        using var run = new ProgramRun("", "list");

        // Nothing present is an error exit.
        Assert.Equal(1, run.WaitForExit());
        Assert.Contains("No HID devices detected.", run.Output);
    }

    [Fact]
    public void JoystickShowsButtonsAndHatsOfGameControllersUntilCtrlC()
    {
        using var run = new ProgramRun(Devices.Script, "joystick");

        // Waiting for the last expected line makes sure every earlier line is already in Output
        // before Ctrl+C.
        run.WaitFor("HID Device 1209:0002 - Button 4 released");
        // The commands return 0 when stopped with Ctrl+C.
        Assert.Equal(0, run.Interrupt());
        Assert.Contains("Found 2 game controller(s)", run.Output);
        // Button usages count from 1, indices from 0.
        Assert.Contains("Stick - Button 1 pressed\nStick - Button 1 released\nStick - Button 2 pressed", run.Output);
        Assert.Contains("Stick - POV 0 changed to 2\nStick - POV 0 changed to Centered", run.Output);
        Assert.Contains("HID Device 1209:0002 - Button 4 pressed", run.Output);
        // The consumer device is no game controller, so it never reports.
        Assert.DoesNotContain("Remote", run.Output);
    }

    [Fact]
    public void KeyboardShowsKeysWithTheirModifierCombination()
    {
        using var run = new ProgramRun(Devices.Script, "keyboard");

        // A lone Ctrl press prints nothing, but its release does, as the expected text shows.
        run.WaitFor("Key released: B");
        Assert.Equal(0, run.Interrupt());
        Assert.Contains("""
            Key combo pressed: Ctrl+A (Code: 65)
            Key released: A (Code: 65)
            Key released: LCtrl (Code: 162)
            Key pressed: B (Code: 66)
            """, run.Output);
    }

    [Fact]
    public void DumpShowsHidCapabilitiesAndReportBytes()
    {
        using var run = new ProgramRun(Devices.Script, "dump");

        // The gamepad report: byte 0 is report ID 3, and the last byte 8 lies outside the hat's
        // 0-7 range, so the hat is centred.
        run.WaitFor("Raw bytes: 03-00-00-08");
        Assert.Equal(0, run.Interrupt());
        Assert.Contains("Button cap: UsagePage=0x09, ReportId=3, Range=1-10", run.Output);
        Assert.Contains("POV cap: Index=0, ReportId=0, LogicalMin=0, LogicalMax=7", run.Output);
        // Button 5 of the gamepad behind its report ID, hat centred.
        Assert.Contains("Raw bytes: 03-10-00-08", run.Output);
    }
}
