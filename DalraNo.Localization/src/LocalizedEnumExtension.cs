/*
 * Looks up an enum value's display text in a resource table and falls back to a bracketed name
 * when none is found.
 */
using System;
using System.Resources;

namespace DalraNo.Localization
{
    public static class LocalizedEnumExtension
    {
        public static string GetDisplayName(this Enum value)
        {
            var resourceManager = new ResourceManager(typeof(Resources));
            // For a hypothetical Color.Red the key is "Color_Red", and a missing or blank entry
            // returns "[[Red]]".
            var key = $"{value.GetType().Name}_{value}";

            var displayName = resourceManager.GetString(key);
            return string.IsNullOrWhiteSpace(displayName) ? $"[[{value}]]" : displayName;
        }
    }
}
