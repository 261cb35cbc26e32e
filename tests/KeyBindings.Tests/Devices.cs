namespace KeyBindings.Tests;

/// <summary>
/// The devices script that every job test plays: a joystick, a gamepad with report ID 3 and no
/// name, a HID that is no game controller, one that is absent at the start, and a keyboard.
/// </summary>
internal static class Devices
{
    public const string Script = """
        hid 1 page=01 usage=04 vid=1209 pid=0001 buttons=12 povs=1 name=Stick
        hid 2 page=01 usage=05 vid=1209 pid=0002 buttons=10 povs=1 reportid=3
        hid 3 page=0c usage=01 vid=1209 pid=0003 buttons=4 name=Remote
        hid 5 page=01 usage=04 vid=1209 pid=0005 buttons=2 absent name=Late
        keyboard 4 vid=1209 pid=0004 name=Keys
        2500 down 1 2
        2600 up 1 2
        2700 down 1 3
        2800 up 1 3
        2900 pov 1 0 2
        3000 pov 1 0 -
        3100 down 2 5
        3200 up 2 5
        3300 down 3 1
        3400 key 4 0x11 down make=1d
        3500 key 4 0x41 down make=1e
        3600 key 4 0x41 up make=1e
        3700 key 4 0x11 up make=1d
        3800 key 4 0x42 down make=30
        3900 key 4 0x42 up make=30
        4000 unplug 1
        4500 plug 1
        6500 pov 1 0 4
        6600 down 1 4
        6700 key 4 0x42 down make=30
        """;
}
