/*
 * Pairs one enum value with its display text, as filled by EnumHelper.
 */
using System;

namespace Alrimex.Rfid.Common.Helpers;

public class EnumWithDescription
{
    public Enum? Value { get; set; }

    public string? Description { get; set; }
}
