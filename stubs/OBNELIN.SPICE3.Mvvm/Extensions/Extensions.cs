// Replaces the maker's MVVM helper library (not available here): small extensions.
using System;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3.Mvvm.Extensions;

public static class EnumExtensions
{
    /// <summary>The value's [Description], or null without one.</summary>
    public static string GetDescription<TEnum>(this TEnum value) where TEnum : Enum
        => typeof(TEnum).GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description;
}

public static class RegexExtensions
{
    public static bool TryMatch(this Regex regex, string input, out Match match)
        => (match = regex.Match(input)).Success;
}
