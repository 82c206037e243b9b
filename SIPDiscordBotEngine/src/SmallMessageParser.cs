/*
 * Splits a message into a command name and an argument list. The call form with parentheses is
 * tried first. Otherwise a message that starts with "discord:" maps to a fixed command. Any other
 * text fails and leaves an empty list.
 */
using System;
using System.Collections.Generic;

namespace SIPDiscordBotEngine
{
    internal static class SmallMessageParser
    {
        /// <summary>
        /// Example1: ImageUpscaleCommand(IMAGEURL,Factor).
        /// Example2: discord:Hello Home.
        /// </summary>
        public static bool TryParse(string message, out string command, out List<string> args)
        {
            command = null;
            args = new List<string>();

            if (string.IsNullOrWhiteSpace(message))
                return false;

            // Try to detect method-style pattern
            int paren = message.IndexOf('(');
            int close = message.LastIndexOf(')');

            // The '(' must not be the first character, and the last ')' closes the list, so
            // "Up(a,(b))" gives command "Up" with args "a" and "(b)".
            if (paren > 0 && close > paren)
            {
                command = message.Substring(0, paren);
                string inside = message.Substring(paren + 1, close - paren - 1);

                // Empty pieces are kept here, so "F(a,,b)" gives three args, the middle one empty.
                if (!string.IsNullOrWhiteSpace(inside))
                    foreach (var arg in inside.Split(','))
                        args.Add(arg.Trim());

                return true;
            }

            if (message.StartsWith("discord:", StringComparison.OrdinalIgnoreCase))
            {
                message = message[8..]; // No 'Command(' pattern, remove 'discord:' at the start.

                // Every prefixed message without a call form becomes "CRR", and its
                // semicolon-separated pieces become the arguments.
                command = "CRR";

                foreach (var arg in message.Split(';'))
                {
                    var trimmedArg = arg.Trim();
                    if (!string.IsNullOrEmpty(trimmedArg))
                        args.Add(trimmedArg); // Ignore empty inputs
                }

                return true;
            }

            return false;
        }
    }
}
