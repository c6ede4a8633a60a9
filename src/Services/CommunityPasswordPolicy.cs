/*
 * Checks a password against the sign-up rules and throws on failure. Validate defers to IsValid
 * and only chooses the error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeRa.Windows.Services;

public static class CommunityPasswordPolicy
{
    public const string Requirements = "Use at least 10 characters, including an uppercase letter, a lowercase letter, a number and a symbol. No spaces or other whitespace.";
    private static readonly HashSet<int> Whitespace = [9,10,11,12,13,28,29,30,31,32,133,160,5760,8192,8193,8194,8195,8196,8197,8198,8199,8200,8201,8202,8232,8233,8239,8287,12288,65279];
    private const string Symbols = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";

    public static bool IsValid(string password)
    {
        // Length counts code points, so an emoji is one of the ten required characters even though
        // it is two chars and four UTF-8 bytes.
        var runes = password.EnumerateRunes().ToArray();
        // Only ASCII letters and digits satisfy the class checks.
        return runes.Length >= 10 && System.Text.Encoding.UTF8.GetByteCount(password) <= 72 && !runes.Any(r => Whitespace.Contains(r.Value)) && runes.Any(r => r.Value is >= 65 and <= 90) && runes.Any(r => r.Value is >= 97 and <= 122) && runes.Any(r => r.Value is >= 48 and <= 57) && password.Any(c => Symbols.Contains(c));
    }

    public static void Validate(string password)
    {
        // Too many bytes gets its own message, because Requirements never mentions the byte limit.
        if (!IsValid(password)) throw new InvalidOperationException(System.Text.Encoding.UTF8.GetByteCount(password) > 72 ? "Password must fit within 72 UTF-8 bytes." : Requirements);
    }
}
