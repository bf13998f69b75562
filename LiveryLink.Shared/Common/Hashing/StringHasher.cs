/*
 * Turns a string into a short hash: the UTF-8 bytes go through XxHash64, and the eight result
 * bytes are read as a ulong in machine byte order and written in lowercase base 36. Hash returns
 * an empty string on any exception, while TryHash returns false with a null output.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;

namespace LiveryLink.Common.Hashing;

public class StringHasher
{
    public string Hash(string input)
    {
        try
        {
            var hash = XxHash64.Hash(Encoding.UTF8.GetBytes(input));
            var ulongValue = BitConverter.ToUInt64(hash);

            return ToBase36(ulongValue);
        }
        catch
        {
            return string.Empty;
        }
    }

    public bool TryHash(string input, [NotNullWhen(true)] out string? output)
    {
        try
        {
            var hash = XxHash64.Hash(Encoding.UTF8.GetBytes(input));
            var ulongValue = BitConverter.ToUInt64(hash);
            output = ToBase36(ulongValue);
            return true;
        }
        catch
        {
            output = null;
            return false;
        }
    }
    
    /// <summary>
    /// Digits are prepended from least significant, e.g. 71 gives 71 % 36 = 35 ('z'), then 1 ('1'),
    /// so "1z"; do-while makes 0 become "0", and ulong.MaxValue needs 13 digits.
    /// </summary>
    string ToBase36(ulong value)
    {
        string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
        StringBuilder sb = new StringBuilder();
        do
        {
            sb.Insert(0, chars[(int)(value % 36)]);
            value /= 36;
        } while (value > 0);
        return sb.ToString();
    }
}
