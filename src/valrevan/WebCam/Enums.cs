namespace valrevan.WebCam
{
    // The values are stored as int in the settings and sent as int in the JSON messages, so the
    // order must stay. NS is the "not set" value that a missing setting (-1) is mapped to.
    public enum Rule { NS, Camera, Viewer, OptionRemoteCamera };

    // MainPage maps the drive picker index to (DriveEnum)(index + 1).
    public enum DriveEnum { NS, Google, DropBox };

    // Cycled off, auto, on by the night vision buttons.
    public enum NightVisionEnum { off, auto, on };

    // Options radio index: 0 motion detection, 1 babyphone.
    public enum MotionOrBabyphoneEnum { Motion, Babyphone };

    public enum MotionDetectionActionEnum { Video, Snapshot };

    public enum CameraVersionEnum { c1, c2 };

    public enum CameraPostion { NS, Front };

    public enum ZoomResetEnum { Off, On };
}

namespace valrevan
{
    // Toast length: kurz (short) or lang (long).
    public enum tl { kurz, lang };
}
