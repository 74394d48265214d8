/*
 * Extension helpers that turn objects into Visual Basic object-creation expression text, and into
 * and out of BinaryFormatter byte arrays.
 */
using System;
using System.Linq;
using System.IO;

namespace UBIK.Interface.Module.SAP
{
    public static class Utilities
    {
        /// <summary>
        /// Null gives "nothing", and strings come back unchanged. For an array, every element is
        /// rendered recursively and wrapped as "New T () { ... }", and an empty array yields "".
        /// Any other object becomes "New T With { .P = v, ... }", listing only non-null properties
        /// by ToString. For example, Name="a", Count=2 and Note=null give "New NS.Type With { .Name
        /// = a, .Count = 2 }".
        /// </summary>
        public static string ToVBExpression(this object obj)
        {
            if (obj == null)
            {
                return "nothing";
            }

            string result = "";
            string properties = "";

            if (obj.GetType().IsArray)
            {
                Array array = (Array)obj;

                string listItems = "";
                string arrayType = "";
                bool first = true;
                foreach (object o in array)
                {
                    // T is the full name of the first element's runtime type.
                    if (string.IsNullOrEmpty(arrayType))
                        arrayType = o.GetType().FullName;
                    
                    listItems += (first ? "" : ", ") + ToVBExpression(o);
                    first = false;
                }

                // first still being true means the array had no elements.
                if (!first)
                {
                    result = string.Format("New {0} () {{ {1} }}", arrayType, listItems);
                }
            }
            else
            {
                if (obj is string)
                {
                    return obj as string;
                }

                var propertyList = obj.GetType().GetProperties();
                bool first = true;
                foreach (var pinfo in propertyList)
                {
                    var value = pinfo.GetValue(obj, null);
                    if (value != null)
                    {
                        properties += (first ? "" : ", ") + ".%PROPERTY% = %VALUE%".Replace("%PROPERTY%", pinfo.Name).Replace("%VALUE%", value != null ? value.ToString() : null);
                        first = false;
                    }
                }

                result = string.Format("New {0} With {{ {1} }}", obj.GetType().FullName, properties);
            }

            return result;
        }

        /// <summary>
        /// Serialization errors are reported through Trace.Fail and then rethrown; the stream is
        /// closed either way.
        /// </summary>
        public static byte[] ToBinary(this object obj)
        {   
            MemoryStream ms = null;
            byte[] buffer = null;
            try
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                ms = new MemoryStream();
                bf.Serialize(ms, obj);
                buffer = ms.ToArray();                
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Fail(ex.Message);
                throw;
            }
            finally
            {
                if (ms != null)
                    ms.Close();
            }

            return buffer;
        }

        public static object FromBinary(this byte[] buffer)
        {
            MemoryStream ms = null;
            object obj = null;

            try
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                ms = new MemoryStream();
                // Write leaves the position at the end, so the stream is rewound before
                // deserializing. Exceptions reach the caller without tracing.
                ms.Write(buffer, 0, buffer.Length);
                ms.Position = 0;
                obj = bf.Deserialize(ms);
            }
            finally
            {
                if (ms != null)
                    ms.Close();
            }

            return obj;
        }
    }
}
