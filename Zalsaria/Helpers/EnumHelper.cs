using System;
using System.ComponentModel;
using System.Reflection;

namespace Zalsaria.Helpers
{
    class EnumHelper
    {
    }
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the Description text, falling back to the member name; values matching no
        /// declared member have no field to read.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
         
            //возвращает объект класса DescriptionAttribute, привязанный к Type объекта или null, если ни одного такого объекта не существует
            DescriptionAttribute attribute = value.GetType()
                    .GetField(value.ToString())
                    .GetCustomAttribute<DescriptionAttribute>();

            return attribute == null ? value.ToString() : attribute.Description;

        }
    }
}
