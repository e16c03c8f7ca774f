/*
 * Name keys: the address book and the contact import treat two spellings of a name as the same
 * person when they differ only in case or spacing.
 */
using System;

namespace Ixterel.App
{
    internal static class Text
    {
        /// <summary>The name in lower case, with its words joined by single spaces.</summary>
        public static string Key(string name)
        {
            return string.Join(" ", (name ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        }
    }
}
