using System;

namespace Velrano.CommonUtilities
{
    /// <summary>
    /// 엔디안 정보가 고려된 이진수 변환 기능이 정의된 정적 클래스를 제공합니다.
    /// </summary>
    public static class BitConverterWithEndian
    {

        /// <summary>
        /// 바이트 배열의 지정한 위치에 있는 2바이트(16비트)를 정수로 변환합니다.
        /// </summary>
        /// <param name="source">변환할 <see cref="byte[]"/></param>
        /// <param name="index">시작 위치</param>
        /// <param name="endian">데이터에 적용된 엔디안</param>
        /// <returns>변환된 16비트 정수</returns>
        public static Int16 ToInt16(byte[] source, int index, Endian endian)
        {
            // The cast reinterprets the bits without an overflow check, so 0xFFFF read from the
            // data becomes -1.
            return unchecked((Int16)ToUInt16(source, index, endian));
        }

        /// <summary>
        /// 바이트 배열의 지정한 위치에 있는 4바이트(32비트)를 정수로 변환합니다.
        /// </summary>
        /// <param name="source">변환할 <see cref="byte[]"/></param>
        /// <param name="index">시작 위치</param>
        /// <param name="endian">데이터에 적용된 엔디안</param>
        /// <returns>변환된 32비트 정수</returns>
        public static Int32 ToInt32(byte[] source, int index, Endian endian)
        {
            return unchecked((Int32)ToUInt32(source, index, endian));
        }

        /// <summary>
        /// 바이트 배열의 지정한 위치에 있는 8바이트(64비트)를 정수로 변환합니다.
        /// </summary>
        /// <param name="source">변환할 <see cref="byte[]"/></param>
        /// <param name="index">시작 위치</param>
        /// <param name="endian">데이터에 적용된 엔디안</param>
        /// <returns>변환된 64비트 정수</returns>
        public static Int64 ToInt64(byte[] source, int index, Endian endian)
        {
            return unchecked((Int64)ToUInt64(source, index, endian));
        }

        /// <summary>
        /// <see cref="byte"/>을 비트별로 정렬된 <see cref="bool"/> 배열을 반환합니다.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool[] ToBits(byte source)
        {
            bool[] bits = new bool[8];

            for (int i = 0; i < 8; i++)
            {
                int value = 0x01 << i;
                bits[i] = (source & value) == value;
            }

            return bits;
        }


        /// <summary>
        /// 지정된 16비트 정수에 엔디안 정보를 고려한 8비트 배열 표현을 반환합니다.
        /// </summary>
        /// <param name="source">바이트 배열로 변환할 16비트 정수</param>
        /// <param name="endian">엔디안</param>
        /// <returns></returns>
        public static byte[] GetBytes(Int16 source, Endian endian)
        {
            // The bit pattern is kept, so -1 is written as 0xFF 0xFF in either byte order.
            return GetBytes(unchecked((UInt16)source), endian);
        }

        /// <summary>
        /// 지정된 32비트 정수에 엔디안 정보를 고려한 8비트 배열 표현을 반환합니다.
        /// </summary>
        /// <param name="source">바이트 배열로 변환할 32비트 정수</param>
        /// <param name="endian">엔디안</param>
        /// <returns></returns>
        public static byte[] GetBytes(Int32 source, Endian endian)
        {
            return GetBytes(unchecked((UInt32)source), endian);
        }

        /// <summary>
        /// 지정된 64비트 정수에 엔디안 정보를 고려한 8비트 배열 표현을 반환합니다.
        /// </summary>
        /// <param name="source">바이트 배열로 변환할 64비트 정수</param>
        /// <param name="endian">엔디안</param>
        /// <returns></returns>
        public static byte[] GetBytes(Int64 source, Endian endian)
        {
            return GetBytes(unchecked((UInt64)source), endian);
        }


        /// <summary>
        /// 바이트 배열의 지정한 위치에 있는 2바이트(16비트)를 정수로 변환합니다.
        /// </summary>
        /// <param name="source">변환할 <see cref="byte[]"/></param>
        /// <param name="index">시작 위치</param>
        /// <param name="endian">데이터에 적용된 엔디안</param>
        /// <returns>변환된 16비트 부호 없는 정수</returns>
        public static UInt16 ToUInt16(byte[] source, int index, Endian endian)
        {
            // BitConverter reads in the machine's byte order and throws if fewer than 2 bytes
            // remain after index. The value is swapped only when the data order differs; with
            // big-endian data on a little-endian machine, bytes 0x12 0x34 give 0x1234.
            UInt16 result = BitConverter.ToUInt16(source, index);

            if (IsMatchToEnvironmentEndian(endian) == true)
                return result;
            else
                return Reverse(result);
        }

        /// <summary>
        /// 바이트 배열의 지정한 위치에 있는 4바이트(32비트)를 부호 없는 정수로 변환합니다.
        /// </summary>
        /// <param name="source">변환할 <see cref="byte[]"/></param>
        /// <param name="index">시작 위치</param>
        /// <param name="endian">데이터에 적용된 엔디안</param>
        /// <returns>변환된 32비트 부호 없는 정수</returns>
        public static UInt32 ToUInt32(byte[] source, int index, Endian endian)
        {
            UInt32 result = BitConverter.ToUInt32(source, index);

            if (IsMatchToEnvironmentEndian(endian) == true)
                return result;
            else
                return Reverse(result);

        }

        /// <summary>
        /// 바이트 배열의 지정한 위치에 있는 8바이트(64비트)를 부호 없는 정수로 변환합니다.
        /// </summary>
        /// <param name="source">변환할 <see cref="byte[]"/></param>
        /// <param name="index">시작 위치</param>
        /// <param name="endian">데이터에 적용된 엔디안</param>
        /// <returns>변환된 64 비트 부호 없는 정수</returns>
        public static UInt64 ToUInt64(byte[] source, int index, Endian endian)
        {
            UInt64 result = BitConverter.ToUInt64(source, index);

            if (IsMatchToEnvironmentEndian(endian) == true)
                return result;
            else
                return Reverse(result);
        }

        /// <summary>
        /// 바이트 배열의 지정한 위치에 있는 4바이트(32비트)를 부동소수점 정밀도 숫자로 변환합니다. 
        /// </summary>
        /// <param name="source">변환할 <see cref="byte[]"/></param>
        /// <param name="index">시작 위치</param>
        /// <param name="endian">데이터에 적용된 엔디안</param>
        /// <returns></returns>
        public static float ToSingle(byte[] source, int index, Endian endian)
        {
            // The bytes are read as a float in machine order and then reversed as a float; this
            // round trip goes through a float value, not a raw integer.
            float result = BitConverter.ToSingle(source, index);

            if (IsMatchToEnvironmentEndian(endian) == true)
                return result;
            else
                return Reverse(result);
        }

        /// <summary>
        /// 바이트 배열의 지정한 위치에 있는 8바이트(64비트)를 배정밀도 부동소수점 숫자로 변환합니다.
        /// </summary>
        /// <param name="source">변환할 <see cref="byte[]"/></param>
        /// <param name="index">시작 위치</param>
        /// <param name="endian">데이터에 적용된 엔디안</param>
        /// <returns></returns>
        public static double ToDouble(byte[] source, int index, Endian endian)
        {
            double result = BitConverter.ToDouble(source, index);

            if (IsMatchToEnvironmentEndian(endian) == true)
                return result;
            else
                return Reverse(result);
        }


        /// <summary>
        /// The target must have room for 2 bytes from targetIndex, otherwise CopyTo throws and
        /// nothing is written.
        /// </summary>
        public static void FillBytes(byte[] target, int targetIndex, Endian targetEndian, UInt16 data)
        {
            byte[] sourceData = GetBytes(data, targetEndian);
            sourceData.CopyTo(target, targetIndex);
        }

        public static void FillBytes(byte[] target, int targetIndex, Endian targetEndian, Int16 data)
        {
            FillBytes(target, targetIndex, targetEndian, unchecked((UInt16)data));
        }

        public static void FillBytes(byte[] target, int targetIndex, Endian targetEndian, UInt32 data)
        {
            byte[] sourceData = GetBytes(data, targetEndian);
            sourceData.CopyTo(target, targetIndex);
        }

        public static void FillBytes(byte[] target, int targetIndex, Endian targetEndian, Int32 data)
        {
            FillBytes(target, targetIndex, targetEndian, unchecked((UInt32)data));
        }

        public static void FillBytes(byte[] target, int targetIndex, Endian targetEndian, UInt64 data)
        {
            byte[] sourceData = GetBytes(data, targetEndian);
            sourceData.CopyTo(target, targetIndex);
        }

        public static void FillBytes(byte[] target, int targetIndex, Endian targetEndian, Int64 data)
        {
            FillBytes(target, targetIndex, targetEndian, unchecked((UInt64)data));
        }

        public static void FillBytes(byte[] target, int targetIndex, Endian targetEndian, float data)
        {
            byte[] sourceData = GetBytes(data, targetEndian);
            sourceData.CopyTo(target, targetIndex);
        }

        public static void FillBytes(byte[] target, int targetIndex, Endian targetEndian, double data)
        {
            byte[] sourceData = GetBytes(data, targetEndian);
            sourceData.CopyTo(target, targetIndex);
        }

        /// <summary>
        /// 지정된 16비트 부호 없는 정수에 엔디안 정보를 고려한 8비트 배열 표현을 반환합니다.
        /// </summary>
        /// <param name="source">바이트 배열로 변환할 16비트 부호 없는 정수</param>
        /// <param name="endian">엔디안</param>
        /// <returns></returns>
        public static byte[] GetBytes(UInt16 source, Endian endian)
        {
            if (IsMatchToEnvironmentEndian(endian) == true)
                return BitConverter.GetBytes(source);
            else
                return BitConverter.GetBytes(Reverse(source));
        }

        /// <summary>
        /// 지정된 32비트 부호 없는 정수에 엔디안 정보를 고려한 8비트 배열 표현을 반환합니다.
        /// </summary>
        /// <param name="source">바이트 배열로 변환할 32비트 부호 없는 정수</param>
        /// <param name="endian">엔디안</param>
        /// <returns></returns>
        public static byte[] GetBytes(UInt32 source, Endian endian)
        {
            if (IsMatchToEnvironmentEndian(endian) == true)
                return BitConverter.GetBytes(source);
            else
                return BitConverter.GetBytes(Reverse(source));
        }

        /// <summary>
        /// 지정된 64비트 부호 없는 정수에 엔디안 정보를 고려한 8비트 배열 표현을 반환합니다.
        /// </summary>
        /// <param name="source">바이트 배열로 변환할 64비트 부호 없는 정수</param>
        /// <param name="endian">엔디안</param>
        /// <returns></returns>
        public static byte[] GetBytes(UInt64 source, Endian endian)
        {
            if (IsMatchToEnvironmentEndian(endian) == true)
                return BitConverter.GetBytes(source);
            else
                return BitConverter.GetBytes(Reverse(source));
        }

        /// <summary>
        /// 지정된 32비트 부동 소수점 숫자에 엔디안 정보를 고려한 8비트 배열 표현을 반환합니다.
        /// </summary>
        /// <param name="source">바이트 배열로 변환할 32비트 부동 소수점 숫자</param>
        /// <param name="endian">엔디안</param>
        /// <returns></returns>
        public static byte[] GetBytes(float source, Endian endian)
        {
            if (IsMatchToEnvironmentEndian(endian) == true)
                return BitConverter.GetBytes(source);
            else
                return BitConverter.GetBytes(Reverse(source));
        }

        /// <summary>
        /// 지정된 64비트 배 정밀도 부동 소수점 숫자에 엔디안 정보를 고려한 8비트 배열 표현을 반환합니다.
        /// </summary>
        /// <param name="source">바이트 배열로 변환할 64비트 배 정밀도 부동 소수점 숫자</param>
        /// <param name="endian">엔디안</param>
        /// <returns></returns>
        public static byte[] GetBytes(double source, Endian endian)
        {
            if (IsMatchToEnvironmentEndian(endian) == true)
                return BitConverter.GetBytes(source);
            else
                return BitConverter.GetBytes(Reverse(source));
        }

        /// <summary>
        /// 데이터의 엔디안이 이 시스템의 엔디안과 일치 여부를 확인합니다.
        /// </summary>
        /// <param name="dataEndian">데이터의 엔디안</param>
        /// <returns>일치 여부</returns>
        private static bool IsMatchToEnvironmentEndian(Endian dataEndian)
        {
            // This is true when the data order equals the machine order; in that case no swap is
            // needed and the BitConverter result is used as is.
            return BitConverter.IsLittleEndian == (dataEndian == Endian.Little);
        }

        /// <summary>
        /// 엔디안 정보를 이용하여 16비트 정수를 엔디안 정보를 뒤집음.
        /// </summary>
        /// <param name="source">뒤집을 엔디안 정보</param>
        /// <returns>뒤집힌 엔디안 정보</returns>
        private static ushort Reverse(ushort source)
        {
            // The two bytes are swapped, so 0x1234 becomes 0x3412.
            return (ushort)(((source & 0xff) << 8) | ((source >> 8) & 0xff));
        }

        /// <summary>
        /// 엔디안 정보를 이용하여 32비트 정수의 엔디안 정보를 뒤집음.
        /// </summary>
        /// <param name="source">뒤집을 엔디안 정보</param>
        /// <returns>뒤집힌 엔디안 정보</returns>
        private static UInt32 Reverse(UInt32 source)
        {
            // The byte order is reversed, so 0x11223344 becomes 0x44332211.
            return (((source & 0xff) << 24) | (((source >> 8) & 0xff) << 16) |
                    (((source >> 16) & 0xff) << 8) | ((source >> 24) & 0xff));
        }

        /// <summary>
        /// 엔디안 정보를 이용하여 64비트 정수의 엔디안 정보를 뒤집음.
        /// </summary>
        /// <param name="source">뒤집을 엔디안 정보</param>
        /// <returns>뒤집힌 엔디안 정보</returns>
        private static UInt64 Reverse(UInt64 source)
        {
            return (((source & 0xff) << 56) | (((source >> 8) & 0xff) << 48) |
                    (((source >> 16) & 0xff) << 40) | (((source >> 24) & 0xff) << 32) |
                    (((source >> 32) & 0xff) << 24) | (((source >> 40) & 0xff) << 16) |
                    (((source >> 48) & 0xff) << 8) | ((source >> 56) & 0xff));
        }

        /// <summary>
        /// 엔디안 정보를 이용하여 32비트 부동소수점의 엔디안 정보를 뒤집음.
        /// </summary>
        /// <param name="source">뒤집을 엔디안 정보</param>
        /// <returns>뒤집힌 엔디안 정보</returns>
        private static float Reverse(float source)
        {
            // The float is reversed as raw bytes, because it has no integer shift operators.
            byte[] tmp = BitConverter.GetBytes(source);
            Array.Reverse(tmp);
            return BitConverter.ToSingle(tmp, 0);
        }

        /// <summary>
        /// 엔디안 정보를 이용하여 64비트 부동소수점의 엔디안 정보를 뒤집음.
        /// </summary>
        /// <param name="source">뒤집을 엔디안 정보</param>
        /// <returns>뒤집힌 엔디안 정보</returns>
        private static double Reverse(double source)
        {
            byte[] tmp = BitConverter.GetBytes(source);
            Array.Reverse(tmp);
            return BitConverter.ToDouble(tmp, 0);
        }

    }
}
