using System;

namespace ElsaRa.Core
{
    // Отпечаток раскладки, чтобы сравнить пробную с той, что сохранена в мир.
    public sealed class LayoutFingerprint
    {
        ulong _hash = 14695981039346656037UL;   // FNV-1a offset basis
        int _count;

        /// <summary>
        /// Positions are rounded to 0.01 m and angles to 0.1° mod 360 before hashing, so live
        /// transforms and saved bytes of one layout agree; 359.99° and −0.01° both become 0.0°.
        /// </summary>
        public void Add(int hash, float px, float py, float pz, float rx, float ry, float rz)
        {
            _count++;
            foreach (long v in new[] { hash, Round(px, 100), Round(py, 100), Round(pz, 100), Angle(rx), Angle(ry), Angle(rz) })
                Mix(v);
        }

        // Room count and hash, e.g. "12:0123456789abcdef".
        public string Value => FormattableString.Invariant($"{_count}:{_hash:x16}");

        static long Round(float v, double scale) => (long)Math.Round(v * scale);

        static long Angle(float degrees)
        {
            long tenths = Round(degrees, 10) % 3600;
            return tenths < 0 ? tenths + 3600 : tenths;
        }

        // FNV-1a over the eight bytes of the value, low byte first.
        void Mix(long v)
        {
            unchecked
            {
                for (int i = 0; i < 8; i++)
                {
                    _hash ^= (byte)(v >> (8 * i));
                    _hash *= 1099511628211UL;
                }
            }
        }
    }
}
