/*
 * Maps enum values to and from display text taken from DescriptionAttribute. GetDescription reads
 * the attribute on the value's field and falls back to the member name. Parse checks every defined
 * value's description against the input and, if none match, hands the input to Enum.Parse.
 */
using System;
using System.Reflection;

namespace Ionic {
    /// <summary>
    /// A utility to return description of an enum and to find an enum by its description
    /// </summary>
    internal sealed class EnumUtil {
        private EnumUtil() {
        }
        internal static string GetDescription(Enum value) {
            FieldInfo fi = value.GetType().GetField(value.ToString());
            System.ComponentModel.DescriptionAttribute[] attributes = (System.ComponentModel.DescriptionAttribute[])fi.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            if (attributes.Length > 0) {
                // Only the first DescriptionAttribute is used.
                return attributes[0].Description;
            } else {
                return value.ToString();
            }
        }
        internal static object Parse(Type enumType, string stringRepresentation) {
            return Parse(enumType, stringRepresentation, false);
        }

        internal static object Parse(Type enumType, string stringRepresentation, bool ignoreCase) {

            // Both sides are lowercased, so a case-insensitive comparison is a plain equality
            // test.
            if (ignoreCase)
                stringRepresentation = stringRepresentation.ToLower();

            // Values are checked in the order GetValues returns them, and the first matching
            // description wins.
            foreach (Enum val in Enum.GetValues(enumType)) {
                string description = GetDescription(val);
                if (ignoreCase)
                    description = description.ToLower();
                if (description == stringRepresentation)
                    return val;
            }

            // If no description matched, member names or numeric strings are tried; Enum.Parse
            // throws if neither works.
            return Enum.Parse(enumType, stringRepresentation, ignoreCase);
        }
    }
}
