using System;
using System.Threading.Tasks;
using Android.Media;
using FM.IceLink;
using AudioFormat = FM.IceLink.AudioFormat;
using AudioSource = FM.IceLink.AudioSource;

namespace valrevan.WebCam
{
	/// <summary>
	/// The microphone as an audio source: reads 16-bit PCM from Android's AudioRecord in the
	/// output format's rate and channels and raises it in frames of 20 ms.
	/// </summary>
	public class IceLinkCustomAudioRecordSource : AudioSource
	{
		private const int frameMs = 20;
		private AudioRecord audioRecord;
		private Task captureTask;
		private volatile bool capturing;
		private bool ampOn;

		public IceLinkCustomAudioRecordSource(AudioFormat outputFormat)
			: base(outputFormat)
		{
		}

		public override string Label
		{
			get { return "Android AudioRecord Source"; }
		}

		protected override Future<object> DoStart()
		{
			var promise = new Promise<object>();
			try
			{
				StartCapture();
				promise.Resolve(null);
			}
			catch (Exception ex) { promise.Reject(ex); }
			return promise;
		}

		protected override Future<object> DoStop()
		{
			var promise = new Promise<object>();
			StopCapture();
			promise.Resolve(null);
			return promise;
		}

		/// <summary>
		/// With the amplifier on the microphone is read unprocessed (the app amplifies it itself);
		/// otherwise with the voice processing of a call. A running capture restarts on the new
		/// input.
		/// </summary>
		public void RestartCapture(bool ampOn)
		{
			this.ampOn = ampOn;
			if (capturing)
			{
				StopCapture();
				StartCapture();
			}
		}

		private void StartCapture()
		{
			int clockRate = OutputFormat.ClockRate;
			int channelCount = OutputFormat.ChannelCount;
			ChannelIn channels = channelCount == 2 ? ChannelIn.Stereo : ChannelIn.Mono;
			int frameBytes = clockRate * frameMs / 1000 * channelCount * 2;
			int bufferBytes = Math.Max(AudioRecord.GetMinBufferSize(clockRate, channels, Encoding.Pcm16bit), frameBytes * 4);
			audioRecord = new AudioRecord(ampOn ? Android.Media.AudioSource.Mic : Android.Media.AudioSource.VoiceCommunication,
				clockRate, channels, Encoding.Pcm16bit, bufferBytes);
			audioRecord.StartRecording();
			capturing = true;
			var record = audioRecord;
			captureTask = Task.Run(() =>
			{
				while (capturing)
				{
					var data = new byte[frameBytes];
					int read = record.Read(data, 0, data.Length);
					if (read > 0)
					{
						Array.Resize(ref data, read);
						RaiseFrame(new AudioFrame(new AudioBuffer(DataBuffer.Wrap(data), OutputFormat)));
					}
				}
			});
		}

		private void StopCapture()
		{
			if (!capturing)
				return;
			capturing = false;
			captureTask?.Wait();
			audioRecord.Stop();
			audioRecord.Release();
			audioRecord = null;
		}
	}
}
