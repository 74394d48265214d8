/*
 * Base class for WPF value converters that leaves both conversion directions to subclasses and
 * adds a helper counting how many string fields of an SAP argument hold text. Subclasses use this
 * count to reflect whether an argument has been filled in.
 */
using System;
using System.Activities.Presentation.Metadata;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using UBIK.Interface.Module.SAP.Designers;

namespace UBIK.Interface.Module.SAP.Designers
{
    public abstract class ParameterUsedBase : IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
        public abstract object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);

        /// <summary>
        /// A string-typed argument counts 0 or 1. Otherwise only writable string properties are
        /// checked, and a null Value counts 0. When the element type is itself an array, each
        /// enumerated item of Value adds one per non-empty property, so two items with values
        /// ("x","") and ("y","z") count 3. Other types with an element type take properties from
        /// that element type but read them from Value directly.
        /// </summary>
        protected int GetFilledPropertyCount(global::SAPInterface.SAPArgumentItem argument)
        {
            bool isArray = false;
            int filledProperties = 0;
            System.Reflection.PropertyInfo[] propertyInfoList = null;

            if (argument.Type.HasElementType)
            {
                // Array
                if (argument.Type.GetElementType().IsArray)
                {
                    propertyInfoList = argument.Type.GetElementType().GetElementType().GetProperties();
                    isArray = true;
                }
                else
                    propertyInfoList = argument.Type.GetElementType().GetProperties();
            }
            else
            {
                // Exception case for string
                if (argument.Type == typeof(string))
                {
                    // The early return keeps strings out of the property scan, since a string's
                    // own properties are not fields to count.
                    if (!string.IsNullOrEmpty(argument.Value as string))
                        filledProperties++;
                    
                    return filledProperties;
                }

                propertyInfoList = argument.Type.GetProperties();
            }

            foreach (var info in propertyInfoList)
            {
                if (info.CanWrite && info.PropertyType == typeof(string) && argument.Value != null)
                {
                    if (isArray)
                    {
                        foreach (var itemValue in argument.Value as System.Collections.IEnumerable)
                        {
                            if (!string.IsNullOrEmpty(info.GetValue(itemValue, null) as string))
                                filledProperties++;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(info.GetValue(argument.Value, null) as string))
                            filledProperties++;
                    }
                }
            }

            return filledProperties;
        }
    }
}
