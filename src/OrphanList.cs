/*
 * Names holds the exact prefab names that VgOrphanCleanup may remove: those of mods dropped from
 * the server set. They are read once from orphan-prefabs.txt beside the plug-in DLL, one name a
 * line, blank lines skipped; without the file the list is empty and nothing is removed.
 */
using System;
using System.IO;
using System.Linq;

namespace ValheimArmory
{
    internal static class OrphanList
    {
        internal const string FileName = "orphan-prefabs.txt";

        private static string[] _names;

        internal static string[] Names => _names ??= Read(Path.Combine(Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location) ?? ".", FileName));

        internal static string[] Read(string path) =>
            File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray() : Array.Empty<string>();
    }
}
