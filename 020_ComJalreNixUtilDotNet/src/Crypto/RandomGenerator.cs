/*
 * Wraps a generator from CryptoFactory, created in the constructor, to build random strings from a
 * given character set and to fill byte buffers, releasing it on Dispose.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Com.JalreNix.Util.DotNet.Crypto
{
    class RandomGenerator : IDisposable
    {
        private RandomNumberGenerator rand;
        public RandomGenerator()
        {
            this.rand = CryptoFactory.CreateRNG();
        }

        public string GetRandomString(int length, params char[] chars)
        {
            string rndString = "";
            for (int i = 0; i < length; i++)
            {
                byte[] randomInt = new byte[4];
                rand.GetBytes(randomInt);
                // Four random bytes form an unsigned 32-bit value, and its remainder by the set
                // size picks the character, e.g. x = 10 with three chars selects chars[1].
                uint x = BitConverter.ToUInt32(randomInt, 0);

                rndString += chars[x % chars.Length];
            }
            return rndString;
        }

        public void GetRandomBytes(byte[] buffer)
        {
            this.rand.GetBytes(buffer);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Nulling rand afterwards makes a repeated Dispose call do nothing.
            if (this.rand != null)
            {
                this.rand.Dispose();
                this.rand = null;
            }
        }
    }
}
