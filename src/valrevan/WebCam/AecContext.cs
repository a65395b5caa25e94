/*
 * Supplies IceLink's echo cancellation on Android. CreateProcessor builds an AecProcessor for 48
 * kHz stereo audio, with a delay that combines the playback and recording buffer delays.
 * CreateOutputMixerSink plays mixed output through an AudioTrackSink.
 */
using FM.IceLink;
using FM.IceLink.Android;
using FM.IceLink.AudioProcessing;

namespace valrevan.WebCam
{
    public class AecContext : FM.IceLink.AecContext
    {
        protected override AecPipe CreateProcessor()
        {
            AudioConfig audioConfig = new AudioConfig(48000, 2);
            int trackSinkBufferDelay = AudioTrackSink.getBufferDelay(audioConfig);
            int recordSourceBufferDelay = AudioRecordSource.getBufferDelay(audioConfig);
            // Extra delay is zero, so the processor's delay is just the playback sink's buffer
            // delay plus the record source's.
            int additionalBufferDelay = 0;
            int bufferDelay = trackSinkBufferDelay + recordSourceBufferDelay + additionalBufferDelay;

            return new AecProcessor(audioConfig, bufferDelay);
        }

        protected override AudioSink CreateOutputMixerSink(AudioConfig config)
        {
            return new AudioTrackSink(config);
        }
    }
}
