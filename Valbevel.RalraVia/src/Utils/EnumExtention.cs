/*
 * Turns enum members into display text through their DescriptionAttribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Valbevel.RalraVia.Utils
{
    public static class EnumExtention
    {
        public static string GetDescription(this Enum enumObj)
        {
            // Looks up the public field named like the value and takes its first
            // DescriptionAttribute.
            var attribute = enumObj.GetType()
                .GetField(enumObj.ToString())
                .GetCustomAttributes(false).FirstOrDefault(item => item is DescriptionAttribute)
                as DescriptionAttribute;

            // With no attribute, the member name itself is returned.
            return attribute == null ? enumObj.ToString() : attribute.Description;
        }
        public static IEnumerable<KeyValuePair<string, T?>> GetKeyPairValue<T>() where T : struct
        {
            List<KeyValuePair<string, T?>> results = new List<KeyValuePair<string, T?>>();
            // An enum's fields include its members and the instance field that holds the
            // underlying value. Only fields carrying a DescriptionAttribute pass the filter, so
            // the result holds only described members.
            foreach (var enumField in typeof(T).GetFields())
            {
                var attribute = enumField.GetCustomAttributes(false)
                    .FirstOrDefault(item => item is DescriptionAttribute)
                    as DescriptionAttribute;
                if (attribute != null)
                {
                    // Members are static fields, so the argument to GetValue is not used; each
                    // pair maps the description text to the member's value.
                    results.Add(new KeyValuePair<string, T?>(attribute.Description,
                        (T)enumField.GetValue(typeof(T))));
                }
            }
            return results;
        }
    }
}
