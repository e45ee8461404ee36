/*
 * Builds and edits the login screen's TextMeshPro text so a mod appears once under an "Installed
 * Mods:" header. Entries use a fixed line format. AppendModEntry adds an entry and reports whether
 * it added the header. RemoveModEntry takes the same entry out again and can drop a header that is
 * left with nothing after it.
 */
using System;

namespace TSTerrainGenerator.TaleSpire
{
    /// <summary>
    /// Pure string helper for the login screen Installed Mods badge.
    /// </summary>
    public static class LoginModListFormatter
    {
        public const string InstalledModsHeader = "Installed Mods:";

        /// <summary>
        /// Trims both parts. For example, (" Foo ", "1.2 ") gives "\n&lt;indent=5%&gt;Foo -
        /// 1.2&lt;/indent&gt;". A blank version leaves "Foo - " with nothing after the dash, and a
        /// blank name yields an empty string.
        /// </summary>
        public static string FormatEntryLine(string modName, string modVersion)
        {
            if (string.IsNullOrWhiteSpace(modName))
            {
                return string.Empty;
            }

            string name = modName.Trim();
            string version = string.IsNullOrWhiteSpace(modVersion) ? string.Empty : modVersion.Trim();
            return "\n<indent=5%>" + name + " - " + version + "</indent>";
        }

        public static string AppendModEntry(string existingText, string modName, string modVersion, out bool addedHeader, out bool modified)
        {
            addedHeader = false;
            modified = false;

            string text = existingText ?? string.Empty;
            if (string.IsNullOrWhiteSpace(modName))
            {
                return text;
            }

            string name = modName.Trim();
            string entryLine = FormatEntryLine(name, modVersion);
            if (string.IsNullOrEmpty(entryLine))
            {
                return text;
            }

            // entryBody is the line without its leading newline. The match ignores case and also
            // counts any entry with the same name prefix, so an existing "Foo - 1.0" stops "Foo -
            // 1.2" from being added and modified stays false.
            string entryBody = entryLine.Substring(1);
            string entryNamePrefix = "<indent=5%>" + name + " - ";
            if (text.IndexOf(entryBody, StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf(entryNamePrefix, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return text;
            }

            modified = true;

            // If the header text appears anywhere, the entry is appended at the end. Otherwise a
            // blank line and a new header come first, and addedHeader tells the caller it now owns
            // that header.
            if (text.IndexOf(InstalledModsHeader, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                addedHeader = false;
                return text + entryLine;
            }

            addedHeader = true;
            return text + "\n\nInstalled Mods:" + entryLine;
        }

        public static string RemoveModEntry(string existingText, string modName, string modVersion, bool removeEmptyHeader)
        {
            if (string.IsNullOrEmpty(existingText) || string.IsNullOrWhiteSpace(modName))
            {
                return existingText ?? string.Empty;
            }

            string entryLine = FormatEntryLine(modName, modVersion);
            if (string.IsNullOrEmpty(entryLine))
            {
                return existingText;
            }

            string entryBody = entryLine.Substring(1);
            // The variants are tried in order and only the first that matches is removed: the
            // entry after a CRLF, after an LF, then before a CRLF or LF, then bare. This takes out
            // the line break along with the entry.
            string windowsLine = "\r\n" + entryBody;

            string updated = existingText;
            bool removedAny = false;
            if (TryRemoveFirst(ref updated, windowsLine) ||
                TryRemoveFirst(ref updated, entryLine) ||
                TryRemoveFirst(ref updated, entryBody + "\r\n") ||
                TryRemoveFirst(ref updated, entryBody + "\n") ||
                TryRemoveFirst(ref updated, entryBody))
            {
                removedAny = true;
            }

            // The header is removed only when nothing follows it, for example "Text\n\nInstalled
            // Mods:" becomes "Text". Text made up of just the header becomes empty.
            if (removedAny && removeEmptyHeader)
            {
                const string headerWindowsSeparator = "\r\n\r\nInstalled Mods:";
                const string headerLineSeparator = "\n\nInstalled Mods:";

                if (updated.EndsWith(headerWindowsSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    updated = updated.Substring(0, updated.Length - headerWindowsSeparator.Length);
                }
                else if (updated.EndsWith(headerLineSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    updated = updated.Substring(0, updated.Length - headerLineSeparator.Length);
                }
                else if (string.Equals(updated, InstalledModsHeader, StringComparison.OrdinalIgnoreCase))
                {
                    updated = string.Empty;
                }
            }

            return updated;
        }

        /// <summary>
        /// Removes only the first case-insensitive occurrence and reports whether one was found.
        /// </summary>
        private static bool TryRemoveFirst(ref string text, string token)
        {
            int index = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return false;
            }

            text = text.Remove(index, token.Length);
            return true;
        }
    }
}
