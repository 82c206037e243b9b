/*
 * Helpers that turn vote data into Discord text: digit emoji for option positions, coloured
 * circles for a kindness label, possessive forms of a player name, and the mention prefix for the
 * whitelist. CreateDiscordVoteOptions builds the dropdown entries for a vote and also fills
 * Program.voteDropdownsCache with each option's display text, which Program reads when a user
 * picks an option and when the result is posted.
 */
using DSharpPlus.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SIPDiscordBotEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    internal class DnSpyCommentAttribute : Attribute
    {
        internal DnSpyCommentAttribute(string comment) { }
    }

    internal static class InternalHelper
    {
        public static string GetAllowedPings(ref HashSet<ulong> allowedUsers)
        {
            if (!Program.pingingEnabled) return string.Empty;
            if (allowedUsers == null) return "@here\n\n";
            StringBuilder sb = new StringBuilder();
            int i = 0;
            foreach (ulong user in allowedUsers)
                {
                    sb.Append($"<@!{user}>{(i == allowedUsers.Count - 1 ? "\n\n" : " ")}");
                    i++;
                }
                return sb.ToString();
        }

        /// <summary>
        /// Program passes the option count here, so a vote with more than five options shows a blue
        /// square instead of a digit.
        /// </summary>
        public static string IndexToDiscordEmote(int index) =>  index switch
        {
            0 => ":zero:",
            1 => ":one:",
            2 => ":two:",
            3 => ":three:",
            4 => ":four:",
            5 => ":five:",
            _ => ":blue_square:"
        };

        /// <summary>
        /// Same digits as IndexToDiscordEmote, but as Unicode keycap sequences, which the
        /// dropdown's emoji field takes.
        /// </summary>
        public static string IndexToDiscordEmoteUnicode(int index) =>  index switch
        {
            0 => "0\uFE0F\u20E3",
            1 => "1\uFE0F\u20E3",
            2 => "2\uFE0F\u20E3",
            3 => "3\uFE0F\u20E3",
            4 => "4\uFE0F\u20E3",
            5 => "5\uFE0F\u20E3",
            _ => "🟦"
        };

        public static int IndexEmoteToIndex(string emoji) => emoji switch
        {
            ":zero:" => 0,
            ":one:" => 1,
            ":two:" => 2,
            ":three:" => 3,
            ":four:" => 4,
            ":five:" => 5,
            _ => -1
        };

        public static string KindnessToUnicodeCircle(string kindness) =>  kindness switch
        {
            "Good" => "🟢",
            "Neutral" => "🟡",
            "Bad" => "🔴",
            _ => "?"
        };

        public static string FormatPossessive(string name)
        {
            // Null or blank input is returned unchanged, so name[^1] below always has a character.
            if (string.IsNullOrWhiteSpace(name)) return name;
            name = name.Trim();
            // Any letter from А to я turns on the Cyrillic form: a name ending in а or я stays as
            // it is, and any other gets а appended, so "Иван" becomes "Ивана".
            if (name.Any(c => c >= 0x0410 && c <= 0x044F))
            {
                char lastChar = name[^1];
                return lastChar switch
                {
                    'А' => name,
                    'Я' => name,
                    'а' => name,
                    'я' => name,
                    _ => name + "а"
                };
            }
            else
            {
                // "James" becomes "James'" and "Ann" becomes "Ann's".
                return char.ToLower(name[^1]) == 's' ? name + "'" : name + "'s";
            }
        }

        public static long DateTimeToUnixTimestamp(DateTime dateTime)
        {
            DateTime utcDateTime = dateTime.ToUniversalTime();
            DateTime epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The cast cuts off fractional seconds, so 90.7 seconds after the epoch gives 90.
            return (long)(utcDateTime - epoch).TotalSeconds;
        }

        public static DateTime UnixTimestampToDateTime(long unixTimestamp)
        {
            DateTime epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTimestamp).ToLocalTime();
        }

        public static List<DiscordSelectComponentOption> CreateDiscordVoteOptions(params SerializedVoteOption[] voteOptions)
        {
            List<DiscordSelectComponentOption> optionsList = [];

            for (int i = 0; i < voteOptions.Length; i++)
            {
                // Values start at 1, so the first option is "1" with the 1 keycap. Program adds
                // one to the game's zero-based winning index so that it matches these keys.
                string valueString = (i + 1).ToString();
                optionsList.Add(new DiscordSelectComponentOption(voteOptions[i].Name, valueString, $"{KindnessToUnicodeCircle(voteOptions[i].Kindness)} {voteOptions[i].Kindness}", emoji: new DiscordComponentEmoji(IndexToDiscordEmoteUnicode(i + 1))));
                Program.voteDropdownsCache[valueString] = $"{IndexToDiscordEmoteUnicode(i + 1)} ``{voteOptions[i].Name} ({KindnessToUnicodeCircle(voteOptions[i].Kindness)} {voteOptions[i].Kindness})``";
            }

            return optionsList;
        }
    }
}
