/*
 * Derives a key with scrypt. One PBKDF2-HMAC-SHA256 pass expands the password and salt into p
 * blocks of 128·r bytes. Each block is turned into little-endian 32-bit words, run through the
 * memory-hard RoMix and written back in place. A second PBKDF2 pass then uses the mixed bytes as
 * its salt to produce the requested length. The x, v and scratch arrays are allocated once and
 * reused for every block.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Quariro.Agent.Core.Emergency
{
    /// scrypt implementation (RFC 7914) so the agent can verify the
    /// emergency PIN/password without extra dependencies. Split: PBKDF2-HMAC-SHA256 + Salsa20/8 BlockMix.
    public static class Scrypt
    {
        public static byte[] Derive(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, int n, int r, int p, int length)
        {
            // RoMix masks indexes with n-1, which only covers all of v when n is a power of two.
            // For example, n=1024 gives mask 1023.
            if (n < 2 || (n & (n - 1)) != 0) throw new ArgumentOutOfRangeException(nameof(n), "N must be a power of two above 1.");
            if (r < 1 || p < 1 || length < 1) throw new ArgumentOutOfRangeException(nameof(r));

            var blockLength = 128 * r;
            // One iteration yields p·128·r bytes. For r=8 and p=1, that is 1024 bytes.
            var firstPass = Rfc2898DeriveBytes.Pbkdf2(password, salt, 1, HashAlgorithmName.SHA256, p * blockLength);

            var bWords = 32 * r;
            var x = new uint[bWords];
            // Memory cost is n·32·r words. For n=16384 and r=8, that is 4,194,304 uints, or 16
            // MiB; checked throws OverflowException if the product exceeds int.
            var v = new uint[checked(n * bWords)];
            var scratch = new uint[bWords];

            for (var i = 0; i < p; i++)
            {
                var chunk = firstPass.AsSpan(i * blockLength, blockLength);
                for (var w = 0; w < bWords; w++) x[w] = BinaryPrimitives.ReadUInt32LittleEndian(chunk[(w * 4)..]);
                RoMix(x, v, scratch, n, r);
                // Writing the mixed words back into firstPass makes the final PBKDF2 salt depend
                // on all p mixed blocks.
                for (var w = 0; w < bWords; w++) BinaryPrimitives.WriteUInt32LittleEndian(chunk[(w * 4)..], x[w]);
            }

            return Rfc2898DeriveBytes.Pbkdf2(password, firstPass, 1, HashAlgorithmName.SHA256, length);
        }

        private static void RoMix(uint[] x, uint[] v, uint[] scratch, int n, int r)
        {
            var bWords = 32 * r;
            for (var i = 0; i < n; i++)
            {
                // The first loop fills v with every successive state of x, and the second loop
                // reads those states back in data-dependent order.
                Array.Copy(x, 0, v, i * bWords, bWords);
                BlockMix(x, scratch, r);
            }
            for (var i = 0; i < n; i++)
            {
                // Takes the first word of the last 64-byte sub-block and masks it to pick which
                // saved state of v to XOR in.
                var j = ((int)(x[(2 * r - 1) * 16] & (n - 1))) * bWords;
                for (var t = 0; t < bWords; t++) x[t] ^= v[j + t];
                BlockMix(x, scratch, r);
            }
        }

        private static void BlockMix(uint[] b, uint[] y, int r)
        {
            Span<uint> x = stackalloc uint[16];
            // Seeding x with the last sub-block chains the first Salsa call to the end of the
            // input.
            b.AsSpan((2 * r - 1) * 16, 16).CopyTo(x);

            for (var i = 0; i < 2 * r; i++)
            {
                for (var k = 0; k < 16; k++) x[k] ^= b[i * 16 + k];
                Salsa208(x);
                // Even outputs fill the first half of y and odd outputs the second. For r=2,
                // i=0,1,2,3 land at word offsets 0, 32, 16, 48.
                var dst = (i % 2 == 0 ? i / 2 : r + i / 2) * 16;
                x.CopyTo(y.AsSpan(dst, 16));
            }

            // Copies the result into b because callers expect x updated in place; y only serves as
            // scratch.
            Array.Copy(y, b, 32 * r);
        }

        private static void Salsa208(Span<uint> block)
        {
            Span<uint> z = stackalloc uint[16];
            block.CopyTo(z);

            // Each pass is a column round followed by a row round, so four passes give eight
            // rounds.
            for (var i = 0; i < 8; i += 2)
            {
                z[4] ^= Rotl(z[0] + z[12], 7);
                z[8] ^= Rotl(z[4] + z[0], 9);
                z[12] ^= Rotl(z[8] + z[4], 13);
                z[0] ^= Rotl(z[12] + z[8], 18);

                z[9] ^= Rotl(z[5] + z[1], 7);
                z[13] ^= Rotl(z[9] + z[5], 9);
                z[1] ^= Rotl(z[13] + z[9], 13);
                z[5] ^= Rotl(z[1] + z[13], 18);

                z[14] ^= Rotl(z[10] + z[6], 7);
                z[2] ^= Rotl(z[14] + z[10], 9);
                z[6] ^= Rotl(z[2] + z[14], 13);
                z[10] ^= Rotl(z[6] + z[2], 18);

                z[3] ^= Rotl(z[15] + z[11], 7);
                z[7] ^= Rotl(z[3] + z[15], 9);
                z[11] ^= Rotl(z[7] + z[3], 13);
                z[15] ^= Rotl(z[11] + z[7], 18);

                z[1] ^= Rotl(z[0] + z[3], 7);
                z[2] ^= Rotl(z[1] + z[0], 9);
                z[3] ^= Rotl(z[2] + z[1], 13);
                z[0] ^= Rotl(z[3] + z[2], 18);

                z[6] ^= Rotl(z[5] + z[4], 7);
                z[7] ^= Rotl(z[6] + z[5], 9);
                z[4] ^= Rotl(z[7] + z[6], 13);
                z[5] ^= Rotl(z[4] + z[7], 18);

                z[11] ^= Rotl(z[10] + z[9], 7);
                z[8] ^= Rotl(z[11] + z[10], 9);
                z[9] ^= Rotl(z[8] + z[11], 13);
                z[10] ^= Rotl(z[9] + z[8], 18);

                z[12] ^= Rotl(z[15] + z[14], 7);
                z[13] ^= Rotl(z[12] + z[15], 9);
                z[14] ^= Rotl(z[13] + z[12], 13);
                z[15] ^= Rotl(z[14] + z[13], 18);
            }

            // Adding the input word by word, with uint wrapping mod 2^32, makes the result
            // non-invertible.
            for (var i = 0; i < 16; i++) block[i] += z[i];
        }

        /// <summary>
        /// The only shifts used are 7, 9, 13 and 18, so the right shift is never by 0 or 32.
        /// </summary>
        private static uint Rotl(uint value, int shift) => (value << shift) | (value >> (32 - shift));
    }
}
