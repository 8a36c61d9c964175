/*
 * Parses comma-separated text into rows of string fields, from a stream or a string, either
 * asynchronously or through blocking wrappers. Each public method wraps its input in a TextReader.
 * All of them end in the private SplitToCsvDataAsync, which reads line by line and checks column
 * counts against the first row.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Velrano.CommonUtilities.IO
{
    /// <summary>
    /// CSVファイルを扱うクラス
    /// </summary>
    public static class CsvHelper
    {
        /// <summary>
        /// CSVストリームを文字列配列で分割して払い出します
        /// </summary>
        /// <param name="stream">CSVストリーム</param>
        /// <param name="allowDifferentColumnCount">値を異ならせる行を許可するかどうか</param>
        /// <param name="token">キャンセルトークン</param>
        /// <returns>区切られた配列の非同期タスク</returns>
        public static async Task<IList<string[]>> SplitToCsvDataAsync(
            Stream stream, bool allowDifferentColumnCount = false, CancellationToken token = default)
        {
            // Disposing the reader also closes the given stream. The text encoding follows the
            // default StreamReader detection: UTF-8 unless a byte order mark says otherwise.
            using (var reader = new StreamReader(stream))
            {
                return await SplitToCsvDataAsync(reader, allowDifferentColumnCount, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// CSVストリームを文字列配列で分割して払い出します
        /// </summary>
        /// <param name="stream">CSVストリーム</param>
        /// <param name="allowDifferentColumnCount">値を異ならせる行を許可するかどうか</param>
        /// <returns>区切られた配列</returns>
        public static IList<string[]> SplitToCsvData(Stream stream, bool allowDifferentColumnCount = false)
        {
            // Blocks the calling thread until the whole stream is read, without cancellation.
            return SplitToCsvDataAsync(stream, allowDifferentColumnCount).Result;
        }

        /// <summary>
        /// 文字列をデータ単位でCSVファイルに分けて区切った配列を，CSVが持つ行数分だけのプロパティと値を持ち，
        /// 要素数が行数分の配列非同期処理中の配列を返します。
        /// </summary>
        /// <param name="rawData">CSVファイルに足して変換する文字列</param>
        /// <param name="token">キャンセルトークン</param>
        /// <returns>文字列をCSVファイルに詰め替えたオブジェクトの配列</returns>
        public static async Task<IList<string[]>> SplitToCsvDataAsync(
            this string rawData, bool allowDifferentColumnCount = false, CancellationToken token = default)
        {
            // ストリームに変換
            using (var stringReader = new StringReader(rawData))
            {
                return await SplitToCsvDataAsync(stringReader, allowDifferentColumnCount, token);
            }
        }

        /// <summary>
        /// 文字列をデータ単位でCSVファイルに分けて区切った配列を，CSVが持つ行数分だけのプロパティと値を持ち，
        /// 要素数が行数分の配列非同期処理中の配列を返します。
        /// </summary>
        /// <param name="rawData">CSVファイルに足して変換する文字列</param>
        /// <returns>文字列をCSVファイルに詰め替えたオブジェクトの配列</returns>
        public static IList<string[]> SplitToCsvData(this string rawData, bool allowDifferentColumnCount = false)
        {
            return SplitToCsvDataAsync(rawData, allowDifferentColumnCount).Result;
        }

        private static async Task<IList<string[]>> SplitToCsvDataAsync(
            TextReader reader,
            bool allowDifferentColumnCount = false,
            CancellationToken token = default)
        {
            var csvData = new List<string[]>();

            string line;
            do
            {
                // Cancellation is checked before each line, so a cancelled token stops reading
                // between lines with OperationCanceledException.
                token.ThrowIfCancellationRequested();
                // Reading ends at the end of input or at the first empty line, so rows after a
                // blank line are not returned. An empty input gives an empty list.
                line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(line)) break;
                // Fields are cut at each comma with no quote handling. "a,\"b,c\",d" gives four
                // fields, and "a,,b" gives three with an empty middle one.
                var splited = line.Split(',');
                csvData.Add(splited);

                // 最初の行の値と，一つでも違いがある行数
                if (csvData.Count == 0) continue;
                // Every row is compared with the first row. With a 3-field header, a 4-field row
                // throws unless allowDifferentColumnCount is true, and the rows read so far are
                // not returned.
                if (csvData[0].Length != splited.Length && !allowDifferentColumnCount)
                {
                    // ヘッダーのカラム数と，データの値と違う列数のエラー
                    throw new Exception("The number of columns in the header does not match the number of columns in the data.");
                }

            } while (true);

            return csvData;
        }
    }
}
