/*
 * Runs a dynamic range compressor over interleaved 16-bit PCM audio in place, with a short
 * lookahead delay. DoWork converts the bytes to floats in [-1, 1), can pass them through
 * DoCompressorWork, then scales, clips and writes them back and stores the peak in VULevel. The
 * constructor must run first, because it builds the coefficient and dB/linear tables in p_sys that
 * every later step reads. Envelope, gain, RMS ring and lookahead state stay in p_sys between
 * calls, so successive buffers are treated as one continuous stream.
 */
using System;
namespace valrevan.WebCam {
    public class AudioProcessor {
        private const int A_TBL = 256;
        /// <summary>
        /// Lookahead time in seconds. At 48000 Hz it gives 1920 frames of delay and 960 RMS slots,
        /// which exactly fills LOOKAHEAD_SIZE and RMS_BUF_SIZE.
        /// </summary>
        public const double delay = 0.04;    
        private const int DB_TABLE_SIZE = 1024;
        /// <summary>
        /// Range of the dB-to-linear table. Entry i holds the gain for DB_MIN + 84*i/1024 dB, about
        /// 0.082 dB per step.
        /// </summary>
        private const double DB_MIN = -60;
        private const double DB_MAX = 24;
        private const int LIN_TABLE_SIZE = 1024;
        /// <summary>
        /// Range of the linear-to-dB table. The tiny lower bound keeps Log10 of entry 0 finite.
        /// </summary>
        private const double LIN_MIN = 0.000000000200;   
        private const double LIN_MAX = 9.0;
        private const bool DB_DEFAULT_CUBE = true; 
        private const int RMS_BUF_SIZE = 960;   
        private const int LOOKAHEAD_SIZE = 1920;

        private filter_sys_t p_sys = null;        
        /// <summary>
        /// Reused conversion buffer sized from the first data array, so every later call must pass
        /// data of that same length.
        /// </summary>
        private float[] sourceBufferFloat = null;
        private readonly object lockObject = new object();

        /// <summary>
        /// Ring of mean-square values. Its running f_sum gives the RMS over the last i_count
        /// entries, and i_count is at most RMS_BUF_SIZE.
        /// </summary>
        private class rms_env {
            public uint i_pos;   
            public uint i_count;
            public double f_sum;
            public double[] pf_buf = new double[RMS_BUF_SIZE];
        }
        private class p_buf_Struct {
            public double f_lev_in;
            public double[] pf_vals = new double[2];
        }
        /// <summary>
        /// Delay line of i_count frames. Each slot holds one frame's channel samples and its peak
        /// level, and they are read back i_count frames later. pf_vals has room for two channels
        /// only.
        /// </summary>
        private class lookahead {
            public uint i_pos;
            public uint i_count;
            public p_buf_Struct[] p_buf = new p_buf_Struct[LOOKAHEAD_SIZE];
            public lookahead() {
                for (int i = 0; i < p_buf.Length; i++) {
                    p_buf[i] = new p_buf_Struct();
                }
            }
        }

        private class filter_sys_t {
            public double f_amp;

            /// <summary>
            /// Frame counter; every fourth frame triggers an RMS update and a new target gain.
            /// </summary>
            public uint i_count;
            /// <summary>
            /// Smoothing coefficients indexed by time constant: entry i is exp(-1/(rate*i/256)),
            /// and entry 0 is 1.
            /// </summary>
            public double[] pf_as = new double[A_TBL];   
            public double f_env;
            public double f_env_peak;
            public double f_env_rms;
            public double f_gain;
            public double f_gain_out;
            public double f_sum;
            public rms_env rms = new rms_env();
            public lookahead la = new lookahead();
            public double f_rms_peak;
            public double f_attack;
            public double f_release;
            public double f_threshold;
            public double f_ratio;
            public double f_knee;
            public double f_makeup_gain;
            public double[] pf_db_data = new double[DB_TABLE_SIZE];
            public double[] pf_lin_data = new double[LIN_TABLE_SIZE];
        }
        public AudioProcessor(double sampleRate) {
            OpenVLCCompressor(sampleRate);
        }
        private double LIN_INTERP(double f, double a, double b) { return a + f * (b - a); }
        private double LIMIT(double v, double l, double u) { return ((v) < (l) ? (l) : ((v) > (u) ? (u) : (v))); }
        /// <summary>
        /// Builds the state for one sample rate. The lookahead of 0.04*rate frames is clamped to
        /// 1..1920 and the RMS window to half of it, 1..960, so rates above 48000 still fit the
        /// fixed buffers. The defaults compress above -57 dB at 3:1 with a hard knee.
        /// </summary>
        private int OpenVLCCompressor(double sampleRate) {
            int i;
            double f_sample_rate = sampleRate;
            double f_lookahead;

            p_sys = new filter_sys_t();
            p_sys.pf_as[0] = 1;
            for (i = 1; i < A_TBL; i++) {
                p_sys.pf_as[i] = Math.Exp((double)-1 / (f_sample_rate * i / A_TBL));
            }

            f_lookahead = delay * f_sample_rate;
            p_sys.rms.i_count = (uint) Math.Round(Clamp(0.5 * f_lookahead, 1, RMS_BUF_SIZE));
            p_sys.la.i_count = (uint) Math.Round(Clamp(f_lookahead, 1, LOOKAHEAD_SIZE));
  
            DbInit();

            p_sys.f_rms_peak = 0.1;
            p_sys.f_attack = 500;
            p_sys.f_release = 1000;
            p_sys.f_threshold = -57;
            p_sys.f_ratio = 3;
            p_sys.f_knee = 0;
            // 30 dB lies above the table's top, so Db2Lin saturates it to entry 1022, about 23.8
            // dB or a factor of 15.5.
            p_sys.f_makeup_gain = 30;

            return ( 1 );
        }
        public float VULevel { get; set; }
        /// <summary>
        /// Without the compressor the samples are doubled, so any input above half scale is
        /// clipped. VULevel is the peak after scaling but before clipping, so it can exceed 1.
        /// </summary>
        public void DoWork(byte[] data, int channels, bool compressor) {
            if (sourceBufferFloat == null) {
                sourceBufferFloat = new float[data.Length / 2];
            }

            float vuLevel;
            ConvertInt16ToFloat(sourceBufferFloat, data, out vuLevel);
            float mul;
            if (compressor) { //with compressor
                DoCompressorWork(sourceBufferFloat, sourceBufferFloat.Length, channels);
                mul = 1.0f;
            } else { //incl. louder volume symposes clipping at loud voices  
                mul = 2f;
            }
            ConvertFloatToInt16(sourceBufferFloat, data, mul, out vuLevel);
            VULevel = vuLevel;
        }
        /// <summary>
        /// Reads consecutive 2-byte samples with BitConverter and divides by 32768, giving values
        /// in [-1, 1). It also returns the largest magnitude seen.
        /// </summary>
        private static void ConvertInt16ToFloat(float[] floatBuf, byte[] data, out float vuLevel) {
            vuLevel = 0.0f;
            int floatBufInd = 0;
            for (int i = 0; i < data.Length; i += 2) {
                float a = (float)BitConverter.ToInt16(data, i) / 32768f;
                vuLevel = Math.Max(vuLevel, Math.Abs(a));
                floatBuf[floatBufInd++] = a;
            }
        }
        /// <summary>
        /// Writes each sample low byte first. Example: 0.75 with mul 2 becomes 1.5, is clipped to
        /// 1.0 and stored as 32767, while vuLevel reports 1.5.
        /// </summary>
        private static void ConvertFloatToInt16(float[] floatBuf, byte[] data, float mul, out float vuLevel) {
            vuLevel = 0.0f;
            for (int i = 0; i < floatBuf.Length; i++) {
                float a = floatBuf[i] * mul;
                vuLevel = Math.Max(vuLevel, Math.Abs(a));
                a = Math.Min(a, 1.0f);
                a = Math.Max(a, -1.0f);

                short sample = (short)(a * short.MaxValue);
                int j = i * 2;
                data[j] = (byte)(sample & 0x00ff);
                data[j + 1] = (byte)((sample & 0xff00) >> 8);
            }
        }
        /// <summary>
        /// Settings are copied under lockObject, and the running state is copied into locals.
        /// i_samples should be a multiple of i_channels, because leftover samples past the last
        /// whole frame are left unchanged.
        /// </summary>
        private void DoCompressorWork(float[] pf_buf, int i_samples, int i_channels) {
            try {
                int bi = 0;
                double f_rms_peak = 0f;
                double f_attack = 0f;
                double f_release = 0f;
                double f_threshold = 0f;
                double f_ratio = 0f;
                double f_knee = 0f;
                double f_makeup_gain = 0f;
                lock (lockObject) {
                    f_rms_peak = p_sys.f_rms_peak;
                    f_attack = p_sys.f_attack;
                    f_release = p_sys.f_release;
                    f_threshold = p_sys.f_threshold;
                    f_ratio = p_sys.f_ratio;
                    f_knee = p_sys.f_knee;
                    f_makeup_gain = p_sys.f_makeup_gain;
                }
                double f_amp = p_sys.f_amp;
                double[] pf_as = p_sys.pf_as;

                // Milliseconds map onto pf_as as ms*0.255. The default attack of 500 picks entry
                // 128 and the release of 1000 picks entry 255, the last one, so release must stay
                // at or below 1001. An attack below 2 gives 0, an instant attack.
                double f_att_k = f_attack < 2 ? 0 : pf_as[(int)Math.Round(f_attack * 0.001 * 255)];
                double f_rel_k = pf_as[(int)Math.Round(f_release * 0.001 * 255)];
                // Fraction of the overshoot that is removed: ratio 3 gives 2/3, so a level 30 dB
                // over the threshold is lowered by 20 dB.
                double f_ratio_1 = (f_ratio - 1) / f_ratio;
                double f_mug = Db2Lin(f_makeup_gain);

                double f_env = p_sys.f_env;
                double f_env_peak = p_sys.f_env_peak;
                double f_env_rms = p_sys.f_env_rms;
                double f_gain = p_sys.f_gain;
                double f_gain_out = p_sys.f_gain_out;
                rms_env p_r = p_sys.rms;
                double f_sum = p_sys.f_sum;
                lookahead p_la = p_sys.la;

                // With knee 0 both bounds are equal, so the knee branch never runs and its
                // division by f_knee never happens.
                double f_knee_start = Db2Lin(f_threshold - f_knee);
                double f_knee_stop = Db2Lin(f_threshold + f_knee);

                // With f_att_k near 1, co1 is about 0.25, so each frame moves f_gain about 75% of
                // the way to f_gain_out.
                double co1 = f_att_k * 0.25;
                double co2 = 1.0 - co1;
                int s_len = i_samples / i_channels;
                for (int i = 0; i < s_len; i++) {
                    // This level was stored i_count frames ago and is read before this frame
                    // overwrites the slot, so the peak envelope lines up with the delayed audio
                    // that BufferProcess outputs.
                    double f_lev_in = p_la.p_buf[(int)p_la.i_pos].f_lev_in;

                    double f_tmp = Math.Abs(pf_buf[bi]);
                    for (int j = 1; j < i_channels; j++) {
                        f_tmp = Max(f_tmp, Math.Abs(pf_buf[j + bi]));
                    }
                    p_la.p_buf[(int)p_la.i_pos].f_lev_in = f_tmp;

                    f_sum += f_tmp * f_tmp;

                    // The RMS envelope follows f_amp, the latest ring RMS, rising with the attack
                    // coefficient and falling with the release coefficient.
                    if (f_amp > f_env_rms) {
                        f_env_rms = f_env_rms * f_att_k + f_amp* (1 - f_att_k);
                    } else {
                        f_env_rms = f_env_rms * f_rel_k + f_amp * (1 - f_rel_k);
                    }
                    RoundToZero(ref f_env_rms);

                    if (f_lev_in > f_env_peak) {
                        f_env_peak = f_env_peak * f_att_k + f_lev_in * (1 - f_att_k);
                    } else {
                        f_env_peak = f_env_peak * f_rel_k + f_lev_in * (1 - f_rel_k);
                    }
                    RoundToZero(ref f_env_peak);

                    // Runs at counts 3, 7, 11 and so on: the mean of the four squared levels
                    // enters the RMS ring, and the target gain is recomputed.
                    if ((p_sys.i_count++ & 3) == 3) {
                        f_amp = RmsEnvProcess(p_r, f_sum * 0.25);
                        f_sum = 0;

                        if (double.IsNaN(f_env_rms))
                            f_env_rms = 0;

                        //2.  apply filter (for now linear) to mix peak and rms estimation
                        f_env = LIN_INTERP(f_rms_peak, f_env_rms, f_env_peak);

                        //3.  do gain computation based on envelope
                        if (f_env <= f_knee_start) {
                            //below knee
                            f_gain_out = 1.0f;
                        } else if (f_env < f_knee_stop) {
                            //knee section
                            double x = -(f_threshold - f_knee - Lin2Db(f_env)) / f_knee;
                            // x runs from 0 at the knee start to 2 at its end, so this reaches
                            // -f_knee*f_ratio_1 dB there and meets the above-knee formula.
                            f_gain_out = Db2Lin(-f_knee * f_ratio_1 * x * x * 0.25);
                        } else {
                            //above knee
                            f_gain_out = Db2Lin((f_threshold - Lin2Db(f_env)) * f_ratio_1);
                        }
                    }

                    //4.  smooth gain envelope
                    f_gain = f_gain * co1 + f_gain_out * co2;

                    //5.  apply gain and makeup to channels
                    BufferProcess(pf_buf, bi, i_channels, f_gain, f_mug, p_la);

                    bi += i_channels;
                }
                // Storing the advanced state lets the next buffer continue the envelopes and gain
                // without a jump.
                p_sys.f_sum = f_sum;
                p_sys.f_amp = f_amp;
                p_sys.f_gain = f_gain;
                p_sys.f_gain_out = f_gain_out;
                p_sys.f_env = f_env;
                p_sys.f_env_rms = f_env_rms;
                p_sys.f_env_peak = f_env_peak;
            } catch (Exception e) {
                ServiceFunctions.LogWriteLine(e.Message);
                throw e;
            }
        }


        private void DbInit() {
            double[] pf_lin_data = p_sys.pf_lin_data;
            double[] pf_db_data = p_sys.pf_db_data;

            for (int i = 0; i < LIN_TABLE_SIZE; i++) {
                pf_lin_data[i] = Math.Pow(10.0, ((DB_MAX - DB_MIN) * i / LIN_TABLE_SIZE + DB_MIN) / 20.0);
            }

            for (int i = 0; i < DB_TABLE_SIZE; i++) {
                pf_db_data[i] = 20 * Math.Log10((LIN_MAX - LIN_MIN) * i / DB_TABLE_SIZE + LIN_MIN);
            }
        }

        /// <summary>
        /// Interpolates cubically among the four table neighbours of f_db. Example: -57 dB sits at
        /// position 36.57, so entries 35 to 38 give about 0.0014. Input below roughly -59.9 dB
        /// returns 0, and input past position 1021 returns entry 1022.
        /// </summary>
        private double Db2Lin(double f_db) {
            double f_fr = (f_db - DB_MIN) * (LIN_TABLE_SIZE) / (DB_MAX - DB_MIN);
            int i = (int)Math.Round(f_fr - 0.5);
            f_fr -= i;

            double[] pf_data = p_sys.pf_lin_data;

            if (i < 1) {
                return 0;
            } else if (i > 1021) {
                return pf_data[1022];
            } else {
                return CubeInterp(f_fr, pf_data[i - 1], pf_data[i], pf_data[i + 1], pf_data[i + 2]);
            }
        }

        /// <summary>
        /// Steps are 9/1024 wide. Inputs under about 0.0176 skip the table and lie on a line from
        /// -46 dB at 0 up to entry 2, about -35 dB; inputs past position 1021 return about 19.1 dB.
        /// </summary>
        private double Lin2Db(double f_lin) {
            double f_pos = (f_lin - LIN_MIN) * DB_TABLE_SIZE / (LIN_MAX - LIN_MIN);
            int i = (int)Math.Round(f_pos - 0.5);
            double f_fr = f_pos - i;

            double[] pf_data = p_sys.pf_db_data;

            if (i < 2) {
                return (pf_data[2] * f_pos * 0.5 - 23.0 * (2.0 - f_pos));
            } else if (i > 1021) {
                return pf_data[1022];
            } else {
                return CubeInterp(f_fr, pf_data[i - 1], pf_data[i], pf_data[i + 1], pf_data[i + 2]);
            }
        }

        /// <summary>
        /// Four-point cubic that returns f_in at f_fr 0 and f_inp1 at f_fr 1, curving smoothly
        /// between them.
        /// </summary>
        private static double CubeInterp(double f_fr, double f_inm1,
                                               double f_in, double f_inp1, double f_inp2) {
            return f_in + 0.5 * f_fr * (f_inp1 - f_inm1 + f_fr *
                (4.0 * f_inp1 + 2.0 * f_inm1 - 5.0 * f_in - f_inp2 + f_fr *
                (3.0 * (f_in - f_inp1) - f_inm1 + f_inp2)));
        }

        /// <summary>
        /// Adding and then removing 1e-18 turns any magnitude far below 1e-18 into exactly 0, so
        /// decaying envelopes settle at zero.
        /// </summary>
        private static void RoundToZero(ref double pf_x) {
            pf_x = pf_x + 1e-18;
            pf_x = pf_x - 1e-18;
        }
        /// <summary>
        /// Branch-free maximum: with x 0.3 and a 0.5 it computes (-0.2+0.2)/2+0.5 = 0.5.
        /// </summary>
        private static double Max(double f_x, double f_a) {
            f_x -= f_a;
            f_x += Math.Abs(f_x);
            f_x *= 0.5;
            f_x += f_a;
            return f_x;
        }
        /// <summary>
        /// Branch-free clamp, valid when a &lt;= b. With a 1 and b 960, x 2000 gives
        /// (1999+961-1040)/2 = 960.
        /// </summary>
        private static double Clamp(double f_x, double f_a, double f_b) {
            double f = Math.Abs(f_x - f_a);
            double g = Math.Abs(f_x - f_b);
            f_x = f + f_a + f_b;
            f_x -= g;
            f_x *= 0.5;
            return f_x;
        }

        /// <summary>
        /// Replaces the oldest entry with f_x and returns the square root of the window mean. Sums
        /// under 1e-6 become 0, which also absorbs negative drift from repeated subtraction before
        /// Sqrt.
        /// </summary>
        private static double RmsEnvProcess(rms_env p_r, double f_x) {
            p_r.f_sum -= p_r.pf_buf[p_r.i_pos];
            p_r.f_sum += f_x;
            if (p_r.f_sum < 0.000001) {
                p_r.f_sum = 0;
            }
            p_r.pf_buf[p_r.i_pos] = f_x;
            p_r.i_pos = (p_r.i_pos + 1) % p_r.i_count;
            return Math.Sqrt(p_r.f_sum / p_r.i_count);
        }
        /// <summary>
        /// Swaps each sample with the one waiting in the current slot, so the output is the sample
        /// from i_count frames earlier, scaled by gain and makeup. After construction the first
        /// i_count frames come out silent. Advancing i_pos here also moves the slot
        /// DoCompressorWork reads.
        /// </summary>
        private static void BufferProcess(float[] pf_buf, int bufIndex, int i_channels, double f_gain, double f_mug, lookahead p_la) {
            try {
                for (int i = 0; i < i_channels; i++) {
                    int ind = i + bufIndex;
                    if (ind >= pf_buf.Length) {
                        ServiceFunctions.LogWriteLine("ind >= pf_buf.Length");
                    }
                    float f = pf_buf[ind];
                    pf_buf[ind] = (float)(p_la.p_buf[p_la.i_pos].pf_vals[i] * f_gain * f_mug);
                    p_la.p_buf[p_la.i_pos].pf_vals[i] = f;
                }

                p_la.i_pos = (p_la.i_pos + 1) % p_la.i_count;
            } catch (Exception e) {
                ServiceFunctions.LogWriteLine(e.Message);
                throw e;
            }
        }
        /// <summary>
        /// The setters clamp into fixed ranges. A knee set through KneeCallback is at least 1,
        /// unlike the default of 0.
        /// </summary>
        private int RMSPeakCallback(double newval) {
            p_sys.f_rms_peak = Clamp(newval, 0, 1);
            return (1);
        }
        private int AttackCallback(double newval) {
            p_sys.f_attack = Clamp(newval, 1.5, 400);
            return (1);
        }
        private int ReleaseCallback(double newval) {
            p_sys.f_release = Clamp(newval, 2, 800);
            return (1);
        }
        private int ThresholdCallback(double newval) {
            p_sys.f_threshold = Clamp(newval, DB_MIN, 0);
            return (1);
        }
        private int RatioCallback(double newval) {
            p_sys.f_ratio = Clamp(newval, 1, 20);
            return (1);
        }
        private int KneeCallback(double newval) {
            p_sys.f_knee = Clamp(newval, 1, 10);
            return (1);
        }
        private int MakeupGainCallback(double newval) {
            p_sys.f_makeup_gain = Clamp(newval, 0, 60);
            return (1);
        }
    }
}
