/*
 * Finds, by reflection over this assembly, the types that implement either activity interface and
 * returns them sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UBIK.WorkflowBase;

namespace UBIK.Interface.Module.SAP
{
    public static class UBIKActivities
    {
        /// <summary>
        /// Provides a list of [ Activity ] Types that implement the IUBIKActivity
        /// </summary>
        /// <returns></returns>
        public static List<Type> ActivityList()
        {
            List<Type> list = new List<Type>();

            foreach (Type t in Assembly.GetExecutingAssembly().GetTypes())
            {
                // Any implemented interface assignable to either type matches, including
                // interfaces derived from them. Abstract classes and interface types are not
                // filtered out.
                if (t.GetInterfaces().Any(x => typeof(IUBIKActivity).IsAssignableFrom(x) || typeof(IUBIKNestableActivity).IsAssignableFrom(x)))
                {
                    list.Add(t);
                }
            }

            // Sort
            list.Sort((t1, t2) => t1.Name.CompareTo(t2.Name));
            
            return list;
        }
    }
}
