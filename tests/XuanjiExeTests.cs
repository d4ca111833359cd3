/*
 * Feeds Xuanji.exe three input lines. Each valid line prints its detected skin and digits, then
 * those digits in every skin, and the Latin letter ends the run with exit code 1.
 */
using System.IO;
using Xunit;

public class XuanjiExeTests
{
    [Fact]
    public void PrintsDigitsInEverySkinAndFailsOnLatinLetter()
    {
        string output;
        int code = Run.Mono(Path.Combine(Run.Bin, "Xuanji.exe"), "", Run.TempDir(),
                            "甲子乙丑癸亥\n的一所\nabc\n", out output);
        Assert.Equal(1, code);
        Assert.Equal(new[] {
            "干支文: 0 1 59", "  干支文: 甲子乙丑癸亥", "  六十字皮: 的一所", "  三千六字皮: 阿者",
            "六十字皮: 0 1 59", "  干支文: 甲子乙丑癸亥", "  六十字皮: 的一所", "  三千六字皮: 阿者",
            "非法字符：a" }, output.TrimEnd('\n').Split('\n'));
    }
}
