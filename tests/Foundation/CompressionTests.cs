/*
 * Round-trips data through the compression helpers using one temporary file per test instance. A
 * Huffman codebook is saved ahead of its bit stream and read back both by the full codebook and by
 * the compact decoder. Golomb codes are checked for non-negative and positive ints, and the
 * context-based HuffmanByteCoder is checked for its size estimate. xunit makes a fresh instance
 * for each fact, so each fact gets its own file, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Collections;
using Common.Compression;
using Common.IO;
using Xunit;

namespace Tests.Foundation
{
    public class CompressionTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives a unique name without hyphens, so concurrent test instances never
        /// share a file.
        /// </summary>
        readonly string m_file = Path.Combine(Path.GetTempPath(), "huff-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { File.Delete(m_file); }

        [Fact]
        public void HuffmanCodebookRoundTripsThroughTheSavedCodebook()
        {
            var counts = new Counter<int>();
            // Chunk(2) pairs each symbol with its count: 1→50, 2→20, 3→15, 4→10, 5→5.
            foreach (var kv in new[] { 1, 50, 2, 20, 3, 15, 4, 10, 5, 5 }.Chunk(2))
                counts.Increment(kv[0], kv[1]);
            var code = new HuffmanCodebook<int>(counts);
            int[] message = { 1, 1, 2, 5, 3, 4, 1, 5, 5, 2 };

            using (var sb = new SerializationBuffer(m_file, FileAccess.Write))
            {
                // The codebook is written first, with a delegate that writes each symbol. The
                // reader at 161 mirrors this with ReadInt before decoding from the same buffer.
                code.SaveCodebook(sb, (b, t) => b.WriteInt(t));
                using (var bsw = new BitStreamWriter(sb))
                    foreach (int t in message)
                        code.Encode(bsw, t);
            }

            // the file read back by the full codebook and by the compact decoder
            using (var sb = new SerializationBuffer(m_file, FileAccess.Read))
            {
                var read = new HuffmanCodebook<int>(sb, b => b.ReadInt());
                var bsr = new BitStreamReader(sb);
                // Decode is called once per message symbol. Each call reads one codeword from the
                // shared bit reader.
                Assert.Equal(message, message.Select(t => read.Decode(bsr)));
            }
            using (var sb = new SerializationBuffer(m_file, FileAccess.Read))
            {
                var compact = new CompactHuffmanDecoder<int>(sb, b => b.ReadInt());
                var bsr = new BitStreamReader(sb);
                Assert.Equal(message, message.Select(t => compact.Decode(bsr)));
                // The compact decoder can only decode, so encoding through it must throw
                // NotSupportedException.
                Assert.Throws<NotSupportedException>(() => compact.Encode(null, 1));
            }

            // with counts 50/20/15/10/5, 1 takes one bit and 2 two: eight 1s and four 2s fill two bytes
            var bits = new MemoryStream();
            using (var sb = new SerializationBuffer(bits, FileAccess.Write, false, 16))
            using (var bsw = new BitStreamWriter(sb))
                foreach (int t in new[] { 1, 2, 1, 2, 1, 1, 2, 1, 1, 2, 1, 1 })
                    code.Encode(bsw, t);
            // The length is checked after both usings have closed, once everything the writers
            // held has reached the MemoryStream.
            Assert.Equal(2, bits.Length);
        }

        [Fact]
        public void GolombCodingRoundTrips()
        {
            // The values cover zero, small numbers, the 7/8 step and numbers up to 1 << 30. Adding
            // 1 to 1 << 30 still fits in an int.
            int[] values = { 0, 1, 2, 3, 7, 8, 100, 65535, 1 << 30 };
            using (var sb = new SerializationBuffer(m_file, FileAccess.Write))
            using (var bsw = new BitStreamWriter(sb))
                foreach (int v in values)
                {
                    GolombCoding.EncodeNonNegativeInteger(bsw, v);
                    // The positive coder gets v + 1, so 0 becomes 1. The two codes alternate in
                    // the stream and are decoded in the same order at 198–199.
                    GolombCoding.EncodePositiveInteger(bsw, v + 1);
                }
            using (var sb = new SerializationBuffer(m_file, FileAccess.Read))
            {
                var bsr = new BitStreamReader(sb);
                foreach (int v in values)
                {
                    Assert.Equal(v, GolombCoding.DecodeNonNegativeInteger(bsr));
                    Assert.Equal(v + 1, GolombCoding.DecodePositiveInteger(bsr));
                }
            }
        }

        [Fact]
        public void HuffmanByteCoderSizesByContext()
        {
            File.WriteAllText(m_file, new string('a', 1000));
            var coder = new HuffmanByteCoder(m_file);
            Assert.Equal(125, coder.CompressedSize(m_file));     // one bit a byte: each context has seen only 'a'

            var abcd = new MemoryStream(Enumerable.Repeat(new byte[] { 1, 2, 3, 4 }, 250).SelectMany(b => b).ToArray());
            // Building the coder reads the stream, so Position is reset before the same bytes are
            // sized.
            coder = new HuffmanByteCoder(abcd);
            abcd.Position = 0;
            // Each byte of 1 2 3 4 repeated 250 times is the only byte seen in its context. That
            // gives 1000 bits, or 125 bytes.
            Assert.Equal(125, coder.CompressedSize(abcd));
            // Eight bytes at 9 bits each make 72 bits, or 9 bytes.
            Assert.Equal(9, coder.CompressedSize(new MemoryStream(new byte[] { 4, 3, 2, 1, 4, 3, 2, 1 })));  // unseen in their contexts: 9 bits each
        }
    }
}
