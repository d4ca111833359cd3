/*
 * Checks how Skin encodes, decodes and detects lists of base-sixty digits. The ganzhi skin must
 * round-trip all sixty digits, skip spaces and punctuation, and reject odd-length text and pairs
 * that are not in the cycle. The H3600 skin must pack two digits into one table character, and
 * Detect must pick the expected skin.
 */
using System;
using System.Linq;
using Xuanji;
using Xunit;

public class SkinTests
{
    [Fact]
    public void GanzhiSkinWritesAndReadsEveryDigit()
    {
        int[] all = Enumerable.Range(0, 60).ToArray();
        string text = Skin.Encode(all, Skin.GZ);
        Assert.StartsWith("甲子乙丑", text);
        // Each digit takes two characters, so digit 10 starts at index 20.
        Assert.Equal("甲戌", text.Substring(20, 2));
        Assert.EndsWith("癸亥", text);
        Assert.Equal(Skin.GZ, Skin.Detect(text));
        Assert.Equal(all, Skin.Decode(text, Skin.GZ));
    }

    [Fact]
    public void GanzhiDecodeSkipsNoiseAndRejectsBadText()
    {
        Assert.Equal(new[] { 0, 1 }, Skin.Decode("甲 子，乙丑", Skin.GZ));
        Assert.Equal("干支文长度必须为偶数", Assert.Throws<FormatException>(() => Skin.Decode("甲子乙", Skin.GZ)).Message);
        Assert.Equal("非法干支：甲丑", Assert.Throws<FormatException>(() => Skin.Decode("甲丑", Skin.GZ)).Message);
    }

    [Fact]
    public void H3600SkinTakesDigitsInPairs()
    {
        Assert.Equal("啊阿埃", new string(Skin.H3600Table(), 0, 3));
        string text = Skin.Encode(new[] { 0, 0, 0, 1, 0, 2, 5 }, Skin.H3600);
        // The pairs (0,0), (0,1) and (0,2) give table indices 0, 1 and 2, and the lone 5 is read
        // as (5,0), giving index 300.
        Assert.Equal("啊阿埃" + Skin.H3600Table()[5 * 60], text);
        // Decoding returns an even count, so the padded 0 comes back.
        Assert.Equal(new[] { 0, 0, 0, 1, 0, 2, 5, 0 }, Skin.Decode(text, Skin.H3600));
    }

    [Fact]
    public void DetectClosingRules()
    {
        Assert.Equal(Skin.H3600, Skin.Detect("甲子啊"));
        Assert.Equal(Skin.GZ, Skin.Detect("甲子乙丑的"));
        Assert.Equal(Skin.H60, Skin.Detect("甲子的"));
        // Empty text falls through to H3600.
        Assert.Equal(Skin.H3600, Skin.Detect(""));
    }
}
