using System;

namespace Velrano.CommonUtilities
{
    /// <summary>
    /// 이진수<see cref="bool"/>을 다양한 형태로 변환시키는 기능이 정의된 정적 클래스를 제공합니다.
    /// </summary>
    public static class BitConverterEx
    {

        /// <summary>
        /// <see cref="byte"/>을 비트별로 정렬된 <see cref="bool"/> 배열을 반환합니다.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool[] ToBits(byte source)
        {
            // Bit i of the result holds bit i of the source, so index 0 is the least significant
            // bit; for example 0x05 gives true, false, true, then five false.
            bool[] bits = new bool[8];

            for (int i = 0; i < 8; i++)
                bits[i] = (source & (0x01 << i)) == (0x01 << i) ? true : false;

            return bits;
        }

        /// <summary>
        /// <see cref="bool[]"/>을 바이트로 변환합니다.
        /// </summary>
        /// <param name="source">정수로 변환할 <see cref="bool[]"/></param>
        /// <returns><see cref="bool[]"/>에서 변환된 바이트</returns>
        public static byte ToByte(bool[] source)
        {
            return ToByte(source, 0);
        }

        /// <summary>
        /// <see cref="bool[]"/>을 바이트로 변환합니다.
        /// </summary>
        /// <param name="source">정수로 변환할 <see cref="bool[]"/></param>
        /// <param name="index">읽기를 시작할 위치</param>
        /// <returns><see cref="bool[]"/>에서 변환된 바이트</returns>
        /// <exception cref="ArgumentException">변환가능한 배열의 크기가 1 미만입니다.</exception>
        public static byte ToByte(bool[] source, int index)
        {
            // Only the elements from index onward count, and at least one must remain; a null
            // source throws NullReferenceException before this check runs.
            if (source.Length - index < 1)
                throw new ArgumentException(string.Format("The number of array elements must be at least 1. [actual={0}]", source.Length - index));

            int result = 0;

            // At most 8 elements are read, and any beyond that are ignored. A shorter tail fills
            // the low bits only, so { true, true } gives 0x03.
            int maxIndex = source.Length - index < 8 ? source.Length - index : 8;

            for (int i = 0; i < maxIndex; i++)
                result += source[i + index] == true ? (0x01 << i) : 0x00;

            // The result cannot be more than 255 because at most 8 bits are set, so this
            // conversion never overflows.
            return Convert.ToByte(result);
        }

    }
}
