/*
 * Reads standard input line by line until it ends, decodes each line to digits, prints them, then
 * encodes them again in every skin listed in Skin.Names.
 */
using System;

namespace Xuanji
{
    // 启动：逐行读入文本，识别皮肤，解出六十进制数字，再以三种皮肤写出。
    static class Program
    {
        static int Main()
        {
            int code = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    int skin = Skin.Detect(line);
                    int[] digits = Skin.Decode(line, skin);
                    Console.WriteLine(Skin.Names[skin] + ": " + string.Join(" ", digits));
                    for (int s = 0; s < Skin.Names.Length; s++)
                        Console.WriteLine("  " + Skin.Names[s] + ": " + Skin.Encode(digits, s));
                }
                catch (FormatException ex)
                {
                    Console.WriteLine(ex.Message);
                    // A FormatException affects only this line and the loop moves on to the next.
                    // Main returns 1 if any line failed, otherwise 0.
                    code = 1;
                }
            }
            return code;
        }
    }
}
