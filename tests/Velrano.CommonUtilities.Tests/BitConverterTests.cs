/*
 * Checks the byte-order-aware conversions of BitConverterWithEndian and the byte-to-bits helpers
 * of BitConverterEx against hand-written byte patterns. The tests read values from fixed arrays at
 * an offset and write values into arrays or fresh byte arrays. They compare the results with the
 * expected layout for big and little order across unsigned, signed and floating-point widths. The
 * last test checks that bit input with nothing to read is refused.
 */
using System;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class BitConverterTests
    {
        [Fact]
        public void BitConverterWithEndian_ReadsAndWritesInTheGivenOrder()
        {
            // The leading 0x00 makes each read start at offset 1, so the offset is really honoured
            // and not merely zero. Big order takes the bytes as written, so 0x12,0x34 gives
            // 0x1234, while little order reverses them to 0x3412.
            var data = new byte[] { 0x00, 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0 };

            Assert.Equal(0x1234, BitConverterWithEndian.ToUInt16(data, 1, Endian.Big));
            Assert.Equal(0x3412, BitConverterWithEndian.ToUInt16(data, 1, Endian.Little));
            Assert.Equal(0x12345678u, BitConverterWithEndian.ToUInt32(data, 1, Endian.Big));
            Assert.Equal(0x78563412u, BitConverterWithEndian.ToUInt32(data, 1, Endian.Little));
            Assert.Equal(0x123456789ABCDEF0ul, BitConverterWithEndian.ToUInt64(data, 1, Endian.Big));
            Assert.Equal(0xF0DEBC9A78563412ul, BitConverterWithEndian.ToUInt64(data, 1, Endian.Little));

            var target = new byte[10];
            // Writing 0x12345678 big-endian at offset 2 must touch only target[2] to target[5],
            // leaving the zeros on both sides.
            BitConverterWithEndian.FillBytes(target, 2, Endian.Big, 0x12345678u);
            Assert.Equal(new byte[] { 0, 0, 0x12, 0x34, 0x56, 0x78, 0, 0, 0, 0 }, target);
            Assert.Equal(new byte[] { 0x34, 0x12 }, BitConverterWithEndian.GetBytes((ushort)0x1234, Endian.Little));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x01, 0x02 }, BitConverterWithEndian.GetBytes(0x0102L, Endian.Big));

            // Bits come out least significant first: 0x05 is binary 101, so only indexes 0 and 2
            // are true.
            Assert.Equal(new[] { true, false, true, false, false, false, false, false }, BitConverterWithEndian.ToBits(0x05));
        }

        [Fact]
        public void SignedValues_KeepTheirBitPattern()
        {
            // Eight 0xFF bytes are the two's complement of -1 at every width, so these reads give
            // -1 in either byte order.
            var ones = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

            Assert.Equal(-1, BitConverterWithEndian.ToInt16(ones, 0, Endian.Big));
            Assert.Equal(-1, BitConverterWithEndian.ToInt32(ones, 0, Endian.Little));
            Assert.Equal(-1L, BitConverterWithEndian.ToInt64(ones, 0, Endian.Big));
            // 0xFF,0xFE read big-endian as a signed 16-bit value must be -2, so the sign bit is
            // kept rather than the value being read as 65534.
            Assert.Equal(-2, BitConverterWithEndian.ToInt16(new byte[] { 0xFF, 0xFE }, 0, Endian.Big));
            Assert.Equal(new byte[] { 0xFF, 0xFE }, BitConverterWithEndian.GetBytes((short)-2, Endian.Big));
            Assert.Equal(new byte[] { 0xFE, 0xFF, 0xFF, 0xFF }, BitConverterWithEndian.GetBytes(-2, Endian.Little));

            var target = new byte[2];
            BitConverterWithEndian.FillBytes(target, 0, Endian.Big, (short)-2);
            Assert.Equal(new byte[] { 0xFF, 0xFE }, target);
        }

        [Fact]
        public void FloatingPoint_RoundTripsInBothOrders()
        {
            // 1.0f is the IEEE 754 single 0x3F800000, so big order puts 0x3F first and little
            // order puts it last.
            Assert.Equal(new byte[] { 0x3F, 0x80, 0x00, 0x00 }, BitConverterWithEndian.GetBytes(1.0f, Endian.Big));
            Assert.Equal(1.0f, BitConverterWithEndian.ToSingle(new byte[] { 0x3F, 0x80, 0x00, 0x00 }, 0, Endian.Big));
            Assert.Equal(1.0f, BitConverterWithEndian.ToSingle(new byte[] { 0x00, 0x00, 0x80, 0x3F }, 0, Endian.Little));

            var target = new byte[9];
            BitConverterWithEndian.FillBytes(target, 1, Endian.Big, -2.5d);
            // -2.5 as an IEEE 754 double begins with 0xC0, so a big-endian write must place that
            // byte exactly at offset 1.
            Assert.Equal(0xC0, target[1]);
            Assert.Equal(-2.5d, BitConverterWithEndian.ToDouble(target, 1, Endian.Big));
            Assert.Equal(-2.5d, BitConverterWithEndian.ToDouble(BitConverterWithEndian.GetBytes(-2.5d, Endian.Little), 0, Endian.Little));
        }

        [Fact]
        public void BitConverterEx_ConvertsBetweenByteAndBits()
        {
            var bits = BitConverterEx.ToBits(0xA5);

            Assert.Equal(new[] { true, false, true, false, false, true, false, true }, bits);
            Assert.Equal(0xA5, BitConverterEx.ToByte(bits));
            // With a start index of 1 the leading false is skipped, and the two remaining true
            // bits become values 1 and 2, giving 0x03.
            Assert.Equal(0x03, BitConverterEx.ToByte(new[] { false, true, true }, 1));
            // The first eight bits are all true and give 0xFF; the bits past the eighth must not
            // change the result.
            Assert.Equal(0xFF, BitConverterEx.ToByte(new[] { true, true, true, true, true, true, true, true, true, false }));
        }

        [Fact]
        public void BitConverterEx_RefusesAnEmptyTail()
        {
            // An empty array and a start index equal to the length both leave no bits to read, and
            // each must throw ArgumentException.
            Assert.Throws<ArgumentException>(() => BitConverterEx.ToByte(new bool[0]));
            Assert.Throws<ArgumentException>(() => BitConverterEx.ToByte(new[] { true, true }, 2));
        }
    }
}
