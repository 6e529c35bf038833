/*
 * Turns enum values into display text: generic and presence values by splitting their names into
 * words, roles by a fixed table of labels, and routing flags by listing the set flags. The
 * name-based paths all go through SplitWords on the name ToString returns, so for aliased values
 * the declared order of the enum decides which name is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Chime.Enums
{
    /// <summary>
    /// Readable names of enum values.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// The value's name split into words: "DoNotDisturb" gives "Do Not Disturb", "Graph_API" gives "Graph API".
        /// </summary>
        public static string Pretty(this Enum value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            return SplitWords(value.ToString());
        }

        public static string Pretty(this MaxRolePermissions role)
        {
            switch (role)
            {
                case MaxRolePermissions.Admin:
                    return "Admin";
                case MaxRolePermissions.RWManager:
                    return "Manager";
                case MaxRolePermissions.ROManager:
                    return "Reviewer";
                case MaxRolePermissions.Expert:
                    return "Agent";
                case MaxRolePermissions.None:
                    return "None";
                default:
                    // Values without a label come out as their number, so (MaxRolePermissions)7
                    // gives "7".
                    return ((int)role).ToString();
            }
        }

        public static string PrettyPrint(this PresenceAvailability presence)
        {
            return SplitWords(presence.ToString());
        }

        /// <summary>
        /// The options that are set, as "Allow Decline, Auto Connect", or "None".
        /// </summary>
        public static string PrettyPrint(this RoutingOptions options)
        {
            var names = new List<string>();
            // GetValues returns an aliased value once per name (MentionAgents three times), so
            // without Distinct its words would be listed repeatedly.
            foreach (RoutingOptions option in Enum.GetValues(typeof(RoutingOptions)).Cast<RoutingOptions>().Distinct())
            {
                // HasFlag(None) is true for every value, so None is skipped here and given only
                // when nothing else is set.
                if (option != RoutingOptions.None && options.HasFlag(option))
                {
                    names.Add(SplitWords(option.ToString()));
                }
            }

            return names.Count == 0 ? "None" : string.Join(", ", names);
        }

        private static string SplitWords(string name)
        {
            var builder = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_')
                {
                    builder.Append(' ');
                    continue;
                }

                // A space goes before a capital that follows a lowercase letter or digit, or that
                // ends an acronym: "InACall" gives "In A Call", "ROManager" gives "RO Manager". A
                // capital after an underscore gets none, as that underscore already became a
                // space.
                if (i > 0 && char.IsUpper(c) && name[i - 1] != '_')
                {
                    bool afterLower = char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]);
                    bool endsAcronym = char.IsUpper(name[i - 1]) && i + 1 < name.Length && char.IsLower(name[i + 1]);
                    if (afterLower || endsAcronym)
                    {
                        builder.Append(' ');
                    }
                }

                builder.Append(c);
            }

            return builder.ToString();
        }
    }
}
