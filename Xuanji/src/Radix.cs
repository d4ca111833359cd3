/*
 * Maps a base-sixty digit to its two-character name in the sixty-pair stem and branch cycle.
 */
namespace Xuanji
{
    // 六十进制数字 ↔ 干支（六十甲子）
    public static class Radix
    {
        private const string STEMS = "甲乙丙丁戊己庚辛壬癸";
        private const string BRANCHES = "子丑寅卯辰巳午未申酉戌亥";

        // 0 → 甲子, 1 → 乙丑, 10 → 甲戌, 59 → 癸亥
        public static string DigitToGanzhi(int d)
        {
            // Stems repeat every ten and branches every twelve, so 0–59 give sixty distinct pairs.
            return STEMS[d % 10].ToString() + BRANCHES[d % 12];
        }
    }
}
