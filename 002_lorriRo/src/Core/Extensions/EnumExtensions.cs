/*
 * Lists every member of an enum's type, given any one value of that type, by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
 
namespace Core.Extensions
{
    public static class EnumExtensions
    {
       public static IEnumerable<Enum> GetValues(this Enum enumeration)
       {
           // Only the type matters here; an enum's public static fields are its members, read into
           // a list at once.
           return enumeration.GetType()
                             .GetFields(BindingFlags.Static | BindingFlags.Public)
                             .Select(fieldInfo => (Enum)fieldInfo.GetValue(enumeration))
                             .ToList();
       }

    }
}
