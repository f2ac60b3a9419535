/*
 * Lets a property grid edit an UpdateItemTypes value as a drop-down of description strings and
 * turns the chosen string back into the enum value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace SharedCore.AutoUpdate
{
    public class UpdateItemTypeConverter : StringConverter
    {
        public override Boolean GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Exclusive means only the listed strings can be chosen, with no free text.
        /// </summary>
        public override Boolean GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Enum.GetValues orders by underlying value, so the list runs Primary EXE, Master XML,
        /// Update App, Dependant.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            List<string> lst = new List<string>();
            
            foreach (UpdateItemTypes types in Enum.GetValues(typeof(UpdateItemTypes)))
            {
                // These strings map back to UpdateItemTypes in ConvertFrom when a choice is applied.
                lst.Add(EnumExtensions.ToDescription(types));
            }
            return new StandardValuesCollection(lst.ToArray());
        }

        /// <summary>
        /// Uses exact, case-sensitive equality; anything unmatched goes to StringConverter's
        /// conversion, so the result is then not an UpdateItemTypes.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            foreach (UpdateItemTypes types in Enum.GetValues(typeof(UpdateItemTypes)))
            {
                if (EnumExtensions.ToDescription(types).Equals(value))
                {
                    return types;
                }
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
