using FM.IceLink;
using FM.IceLink.Android;

namespace valrevan.WebCam
{
	/// <summary>
	/// Plays a remote peer's audio through the device's speaker (Android AudioTrack).
	/// </summary>
	public class IceLinkCustomAudioSink : AudioTrackSink
	{
		public IceLinkCustomAudioSink(AudioConfig config)
			: base(config)
		{
		}
	}
}
