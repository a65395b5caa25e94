using System.Collections.Generic;

namespace valrevan.WebCam
{
    /// <summary>
    /// The recording resolutions offered in the options, one for each label of
    /// Resolution.ToString, largest first as a camera lists them (OptionsModel.GetNormalResolution
    /// takes the first one no wider than 640): HD 1080p, Hight, Normal (the default 640x480 at 8
    /// frames a second) and Low.
    /// </summary>
    public class CameraResolutions
    {
        public List<Resolution> SupportedVideoResolutions { get; } = new List<Resolution>
        {
            new Resolution { Width = 1920, Height = 1080, FrameRate = 8 },
            new Resolution { Width = 1280, Height = 720, FrameRate = 8 },
            new Resolution { Width = 640, Height = 480, FrameRate = 8 },
            new Resolution { Width = 320, Height = 240, FrameRate = 8 },
        };
    }
}
