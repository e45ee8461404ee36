/*
 * Builds and edits the mod list block inside the login screen's version text. Each row is an
 * indented "Name - Version" line under a shared header. Adding skips names already listed and
 * inserts the header once. Removing deletes one matching row in any newline form and can drop a
 * header left with no rows. All matching ignores case.
 */
using System;

namespace TSTerrainGenerator.TaleSpire
{
    /// <summary>
    /// String fragments appended to the login screen's version text to list installed mods.
    /// </summary>
    public static class LoginModListFormatter
    {
        /// <summary>
        /// The same header text is also written inline in AppendModEntry and RemoveModEntry, so
        /// changing it requires changing those as well.
        /// </summary>
        public const string InstalledModsHeader = "Installed Mods:";

        /// <summary>
        /// Leading newline, indent, then "Name - Version".
        /// </summary>
        public static string FormatEntryLine(string modName, string modVersion)
        {
            // A blank name yields an empty string, which both callers below treat as "nothing to
            // do".
            if (string.IsNullOrWhiteSpace(modName))
            {
                return string.Empty;
            }

            var name = modName.Trim();
            var ver = string.IsNullOrWhiteSpace(modVersion) ? string.Empty : modVersion.Trim();
            // The name and version are trimmed, and a blank version leaves a trailing " - ". For
            // example, (" Foo ", null) gives "\n<indent=5%>Foo - </indent>".
            return "\n<indent=5%>" + name + " - " + ver + "</indent>";
        }

        /// <summary>
        /// Appends a mod line unless an entry for <paramref name="modName"/> is already present,
        /// adding the "Installed Mods:" header first if it is missing.
        /// </summary>
        public static string AppendModEntry(
            string existingText,
            string modName,
            string modVersion,
            out bool addedHeader,
            out bool modified)
        {
            addedHeader = false;
            modified = false;

            var current = existingText ?? string.Empty;
            if (string.IsNullOrWhiteSpace(modName))
            {
                return current;
            }

            var name = modName.Trim();
            var entry = FormatEntryLine(name, modVersion);
            if (string.IsNullOrEmpty(entry))
            {
                return current;
            }

            // The leading newline is dropped so a row is found whether it follows LF, CRLF or
            // starts the text.
            var entryNoLeadingNewline = entry.Substring(1);
            // Matches the name with any version, so a row whose version differs still counts as
            // present and nothing is appended.
            var duplicateToken = "<indent=5%>" + name + " - ";

            if (current.IndexOf(entryNoLeadingNewline, StringComparison.OrdinalIgnoreCase) >= 0
                || current.IndexOf(duplicateToken, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return current;
            }

            modified = true;
            // An existing header is reused. Otherwise the header is added after a blank line, with
            // the row directly under it.
            if (current.IndexOf(InstalledModsHeader, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                addedHeader = false;
                return current + entry;
            }

            addedHeader = true;
            return current + "\n\nInstalled Mods:" + entry;
        }

        /// <summary>
        /// Strips this mod’s row; optionally removes a dangling "Installed Mods:" header if it’s now empty.
        /// </summary>
        public static string RemoveModEntry(
            string existingText,
            string modName,
            string modVersion,
            bool removeEmptyHeader)
        {
            if (string.IsNullOrEmpty(existingText) || string.IsNullOrWhiteSpace(modName))
            {
                return existingText ?? string.Empty;
            }

            var entry = FormatEntryLine(modName, modVersion);
            if (string.IsNullOrEmpty(entry))
            {
                return existingText;
            }

            var entryNoLeadingNewline = entry.Substring(1);
            var text = existingText;
            var removed = false;

            // Tries the row with a preceding CRLF, then a preceding LF, then a trailing CRLF or
            // LF, then bare. Only the first hit is removed. The version must match exactly, apart
            // from case, unlike AppendModEntry's name-only check.
            if (TryRemoveFirst(ref text, "\r\n" + entryNoLeadingNewline) ||
                TryRemoveFirst(ref text, entry) ||
                TryRemoveFirst(ref text, entryNoLeadingNewline + "\r\n") ||
                TryRemoveFirst(ref text, entryNoLeadingNewline + "\n") ||
                TryRemoveFirst(ref text, entryNoLeadingNewline))
            {
                removed = true;
            }

            // The header is dropped only if it now ends the text with no rows after it, or is the
            // whole text.
            if (removed && removeEmptyHeader)
            {
                const string headerWithBreaksCrlf = "\r\n\r\nInstalled Mods:";
                const string headerWithBreaksLf = "\n\nInstalled Mods:";
                if (text.EndsWith(headerWithBreaksCrlf, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(0, text.Length - headerWithBreaksCrlf.Length);
                }
                else if (text.EndsWith(headerWithBreaksLf, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(0, text.Length - headerWithBreaksLf.Length);
                }
                else if (string.Equals(text, InstalledModsHeader, StringComparison.OrdinalIgnoreCase))
                {
                    text = string.Empty;
                }
            }

            return text;
        }

        /// <summary>
        /// Removes the first case-insensitive occurrence of token and reports whether one was
        /// found.
        /// </summary>
        private static bool TryRemoveFirst(ref string text, string token)
        {
            var idx = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return false;
            }

            text = text.Remove(idx, token.Length);
            return true;
        }
    }
}
