/*
 * Maps enum values to display text, which is the Description attribute text when a member has one
 * and otherwise the member name, and builds a value-to-text table for a whole enum type from it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LorbeLix.Foundation
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            // GetField finds only a name that is one declared member, so combined flag values such
            // as "A, B" or undefined numbers throw here.
            var fieldInfo = value.GetType().GetField(value.ToString()) ?? throw new InvalidEnumArgumentException();
            return fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false).SingleOrDefault() is DescriptionAttribute attribute ? attribute.Description : value.ToString();
        }

        public static Dictionary<T, string> EnumNamedValues<T>() where T : Enum
        {
            var namedValues = new Dictionary<T, string>();
            foreach (var value in Enum.GetValues(typeof(T)))
            {
                namedValues.Add((T)value, GetDescription((Enum)value));   
            }
            return namedValues;
        }
    }
}
