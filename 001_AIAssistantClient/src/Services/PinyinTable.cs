/*
 * Converts one character to toneless pinyin by reading its two-byte entry from Index and using it
 * to pick a string from Syllables.
 */
namespace AIAssistantClient.Services;

/// <summary>
/// 中文字符 → 拼音(不带声调)查表。
/// 覆盖 U+4E00..U+9FFF;索引表中每个码位占 2 字节小端序的
/// syllable 索引(0 = 无)。
/// 用法:PinyinTable.Of(char) 返回拼音,不在范围内或无读音时返回 null;
/// 字符串级别请逐字符调用。
/// </summary>
internal static partial class PinyinTable
{
    public static string? Of(char ch)
    {
        var code = (int)ch;
        if (code < FirstCodePoint || code > LastCodePoint)
        {
            return null;
        }

        // Two bytes per code point, so U+4E01 starts at offset 2.
        var offset = (code - FirstCodePoint) * 2;
        if (offset + 1 >= Index.Length)
        {
            return null;
        }

        // Low byte first: bytes 0x05, 0x01 give 261.
        var syllableIndex = Index[offset] | (Index[offset + 1] << 8);
        if (syllableIndex <= 0 || syllableIndex >= Syllables.Length) { return null; }

        var pinyin = Syllables[syllableIndex];
        // An empty Syllables entry also counts as no reading.
        return pinyin.Length == 0 ? null : pinyin;
    }
}
