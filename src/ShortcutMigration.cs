/*
 * Backs up a settings file whose selection shortcut still holds an older default. A
 * SelectionShortcutVersion of 2 or more under [Compatibility] stops it. Otherwise a SelectPieces
 * line of Mouse1 + LeftControl under [Controls] triggers a copy and a true result.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Ellavex.Worldcraft
{
    static internal class ShortcutMigration
    {
        internal static bool BackupLegacyDefault(string path)
        {
            if (!File.Exists(path)) return false;
            var lines = File.ReadAllLines(path);
            var compatibility = false;
            for (var i = 0; i < lines.Length; ++i)
            {
                var line = lines[i].Trim();
                // Any section header resets the flag, so only keys under that exact section count.
                if (line.StartsWith("[")) compatibility = line == "[Compatibility]";
                var match = Regex.Match(line, @"^SelectionShortcutVersion\s*=\s*(\d+)\s*$");
                if (compatibility && match.Success && int.TryParse(match.Groups[1].Value, out var version) && version >= 2) return false;
            }
            var controls = false;
            for (var i = 0; i < lines.Length; ++i)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[")) controls = line == "[Controls]";
                if (!controls || !Regex.IsMatch(line, @"^SelectPieces\s*=\s*Mouse1\s*\+\s*LeftControl\s*$")) continue;
                // The backup name gets a UTC timestamp down to sub-millisecond digits, and the
                // copy never overwrites an existing file.
                File.Copy(path, path + ".before-alt-selection-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + ".bak", false);
                return true;
            }
            return false;
        }
    }
}
