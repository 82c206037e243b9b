/*
 * Splits a line such as CH(user, hi) at its first '(' and last ')' into the command CH and the
 * trimmed args user and hi.
 */
using System.Collections.Generic;

namespace SIPDiscordSupport;

internal static class SmallMessageParser
{
    public static bool TryParse(string message, out string command, out List<string> args)
    {
        command = null;
        args = new List<string>();

        int firstParen = message.IndexOf('(');
        int lastParen = message.LastIndexOf(')');

        // Fails when there is no '(', when '(' is at index 0 so the command would be empty, or
        // when no ')' follows it.
        if (firstParen < 1 || lastParen < firstParen)
            return false;

        command = message.Substring(0, firstParen);
        string argsPart = message.Substring(firstParen + 1, lastParen - firstParen - 1);

        // "()" or blank args give an empty list.
        if (!string.IsNullOrWhiteSpace(argsPart))
        {
            string[] splitArgs = argsPart.Split(',');
            foreach (string arg in splitArgs)
                args.Add(arg.Trim());
        }

        return true;
    }
}
