/*
 * Pseudo-random generator using the 128-bit xorshift scheme. Four 32-bit words of state shift
 * along on each call, and the new w is the output, returned whole or as its low byte.
 */
using System;

namespace WebCam
{
    public class Xorshift
    {
        uint t;
        uint x;
        uint y = 362436069;
        uint z = 521288629;
        uint w = 88675123;

        /// <summary>
        /// Seeds from TickCount, so two generators made in the same tick produce the same sequence.
        /// </summary>
        public Xorshift()
        {
            x = (uint)Environment.TickCount;
        }

        public Xorshift(uint seed)
        {
            this.x = seed;
        }

        public byte xorByte()
        {
            t = (x ^ (x << 11));
            x = y;
            y = z;
            z = w;
            return (byte)(w = (w ^ (w >> 19)) ^ (t ^ (t >> 8)));
        }

        public uint xorUInt32()
        {
            t = (x ^ (x << 11));
            x = y;
            y = z;
            z = w;
            return w = (w ^ (w >> 19)) ^ (t ^ (t >> 8));
        }

        public int Next(int maxValue)
        {

            // For a positive maxValue the result lies in 0..maxValue-1.
            return (int)(xorUInt32() % maxValue);
        }

        /// <summary>
        /// The range includes maxValue, e.g. Next(1, 6) yields 1 through 6.
        /// </summary>
        public int Next(int minValue, int maxValue)
        {
            return (int)(xorUInt32() % (maxValue - minValue + 1) + minValue);
        }

    }
}
