namespace SelsaRa.App.Models;

/// <summary>A rectangle on the remote-face image, in the image's own design coordinates (see
/// <see cref="RemoteFace"/>). X/Y is the rectangle's top-left corner.</summary>
public sealed record RemoteScreenRect(double X, double Y, double Width, double Height);

/// <summary>The transmitter's "lit up" remote-face image and the clickable buttons drawn on top of it, one per
/// remote button. All the numbers on this record are in the image's design coordinates: <see cref="DesignWidth"/> ×
/// <see cref="DesignHeight"/> pixels.</summary>
/// <remarks>If the image is replaced with a different-sized version, update <see cref="DesignWidth"/>/<see
/// cref="DesignHeight"/> and re-derive every button's position too, since they all assume these exact pixel
/// dimensions.</remarks>
public sealed record RemoteFace(
    string ImageFileName,
    double DesignWidth,
    double DesignHeight,
    RemoteScreenRect Screen,
    IReadOnlyList<RemoteButtonSpec> Buttons)
{
    /// <summary>The "TX-2000" remote face.</summary>
    public static readonly RemoteFace Tx2000 = new(
        ImageFileName: "tx2000_x360_remote_lit_up.png",
        DesignWidth: 998,
        DesignHeight: 2180,
        Screen: new RemoteScreenRect(205, 208, 605, 902),
        Buttons: new[]
        {
            new RemoteButtonSpec("u1",     300, 1296, "Motion on / off",                                                          RemoteAction.Motion,     150),
            new RemoteButtonSpec("u2",     420, 1321, "U2 isn't used in scripts"),
            new RemoteButtonSpec("p1",     595, 1321, "P1 isn't used in scripts"),
            new RemoteButtonSpec("p2",     720, 1291, "P2 isn't used in scripts"),
            new RemoteButtonSpec("replay", 320, 1486, "Back (up one level)",                                                      RemoteAction.Replay,     150),
            new RemoteButtonSpec("back",   710, 1486, "Back / Menu",                                                              RemoteAction.BackMenu,   150),
            new RemoteButtonSpec("up",     515, 1496, "Scroll up",                                                                RemoteAction.ScrollUp,   150),
            new RemoteButtonSpec("down",   515, 1811, "Scroll down",                                                              RemoteAction.ScrollDown, 150),
            new RemoteButtonSpec("vold",   350, 1646, "Volume down",                                                              RemoteAction.VolumeDown, 150),
            new RemoteButtonSpec("volu",   680, 1646, "Volume up",                                                                RemoteAction.VolumeUp,   150),
            new RemoteButtonSpec("play",   515, 1646, "Play / Select",                                                            RemoteAction.PlaySelect, 200),
            new RemoteButtonSpec("fusion", 315, 1836, "Fox Fusion: pitch screen (press again to switch sounds, hold 3 seconds to turn FoxFusion off and stop sound 2)", RemoteAction.FoxFusion, 150),
            new RemoteButtonSpec("mute",   715, 1821, "Mute: pause or resume",                                                    RemoteAction.Mute,       150),
            new RemoteButtonSpec("d1",     325, 1981, "Decoy 1 on / off",                                                         RemoteAction.Decoy1,     150),
            new RemoteButtonSpec("d2",     325, 2091, "Decoy 2 on / off",                                                         RemoteAction.Decoy2,     150),
            new RemoteButtonSpec("power",  515, 2006, "Power isn't used in scripts"),
            new RemoteButtonSpec("fdata",  705, 1976, "Fox Data isn't used in scripts"),
            new RemoteButtonSpec("weigh",  705, 2091, "Weigh isn't used in scripts"),
        });
}
