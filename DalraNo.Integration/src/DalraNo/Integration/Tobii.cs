/*
 * Reads the installed-programs lists in the local machine's registry, in both the 64-bit and
 * 32-bit views, and gathers the display name and version of each entry whose display name starts
 * with a fixed prefix. The matches come back sorted and joined with "; ", or as null when none is
 * found.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace DalraNo.Integration
{
    public static class Tobii
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The installed Tobii eye-tracking software and versions, as Windows lists them for
        /// uninstalling; null where there is none.
        /// </summary>
        public static string Description
        {
            get
            {
                var found = new SortedSet<string>();
                // A program listed in both views yields the same text twice, and the sorted set
                // keeps one copy, so it is reported once.
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var programs = machine.OpenSubKey(Uninstall))
                        foreach (var id in programs?.GetSubKeyNames() ?? new string[0])
                            using (var program = programs.OpenSubKey(id))
                            {
                                var name = program?.GetValue("DisplayName") as string;
                                // The prefix test is case-sensitive. An entry with no version
                                // value ends up as its name alone, because Trim drops the trailing
                                // space.
                                if (name != null && name.StartsWith("Tobii"))
                                    found.Add($"{name} {program.GetValue("DisplayVersion")}".Trim());
                            }
                return found.Count == 0 ? null : string.Join("; ", found);
            }
        }
    }
}
