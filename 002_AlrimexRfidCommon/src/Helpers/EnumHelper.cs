/*
 * Reads the DescriptionAttribute on enum members and lists every value of an enum type with its
 * description. A member with no attribute falls back to its name text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Alrimex.Rfid.Common.Helpers;

public static class EnumHelper
{
    public static string GetDescription(this Enum value)
    {
        // A number that matches no named member, or a combined flags value, has no single field
        // name, so GetField returns null and the ToString text is used.
        var field = value.GetType().GetField(value.ToString());

        var attribute = (DescriptionAttribute)field?.GetCustomAttributes(typeof(DescriptionAttribute), false)
            .FirstOrDefault();

        return attribute == null ? value.ToString() : attribute.Description;
    }

    public static IEnumerable<EnumWithDescription> GetAllValuesAndDescriptions<T>()
    {
        return GetAllValuesAndDescriptions(typeof(T));
    }

    public static IEnumerable<EnumWithDescription> GetAllValuesAndDescriptions(Type t)
    {
        if (!t.IsEnum)
        {
            throw new ArgumentException("t must be an enum type");
        }

        // ToList builds the list once, so reflection runs only during this call and not on each
        // later enumeration.
        return Enum.GetValues(t)
            .Cast<Enum>()
            .Select(e => new EnumWithDescription { Value = e, Description = e.GetDescription() })
            .ToList();
    }
}
