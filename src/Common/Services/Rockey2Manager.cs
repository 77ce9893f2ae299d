/*
 * Holds two process-wide permission flags, for straightness and flatness measurement, that start
 * false and are switched on from bits of a 32-bit value passed to FlagSet.
 */
using System.Text.RegularExpressions;

namespace Talrovel.Common.Services
{
    /// <summary>
    /// 認証成功時にシリアルコードを取得して処理するクラス
    /// </summary>
    class Rockey2Manager
    {
        /// <summary>
        /// 真直度の測定が許可されているかどうか
        /// </summary>
        public static bool MeasureStraightness { get; private set; } = false;
        /// <summary>
        /// 平面度の測定が許可されているかどうか
        /// </summary>
        public static bool MeasureFlatness { get; private set; } = false;
        /// <summary>
        /// (テスト用)シリアルコードからアルファベットと数値を読み込むテスト関数
        /// </summary>
        public static void SerialCodeTest()
        {
            // Group 1 captures the leading uppercase letters and group 2 the trailing digits; for
            // this literal they are "AB" and "000000".
            Match match = Regex.Match("AB000000", @"^([A-Z]+)(\d+)$");
            if (match.Success)
            {
                string letters = match.Groups[1].Value;
                string numbers = match.Groups[2].Value;
            }
        }
        /// <summary>
        /// シリアルコードからアクセス権限を設定する処理
        /// </summary>
        public static void FlagSet(uint flag)
        {
            // Bit 0 enables straightness and bit 1 enables flatness, and other bits are ignored;
            // for example flag 3 enables both. Flags are only ever set to true, so a later call
            // with a bit cleared does not revoke them.
            for (int i = 0; i < 32; i++)
            {
                int num = ((int)flag >> i) & 1;
                switch (i)
                {
                    case 0:
                        if(num == 1) { MeasureStraightness = true; }
                        break;
                    case 1:
                        if(num == 1) { MeasureFlatness = true; }
                        break;
                }
            }
        }
    }
}
