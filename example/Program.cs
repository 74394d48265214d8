using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using SAPInterface;
using UBIK.Injection;
using UBIK.Interface.Module.SAP;
using UBIK.Interface.Module.SAP.Activities;
using UBIK.Kernel;

namespace Example
{
    /// <summary>
    /// Does the workflow host's part: discovers the plug-in's exports, builds the activities as the
    /// designer stores them and runs them.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 7)
            {
                Console.Error.WriteLine("usage: Example.exe <uri> <user> <password> <name> <description> <id> <length>");
                return 2;
            }

            foreach (var export in Plugins())
            {
                Console.WriteLine("Export {0}: {1} ({2})", export.Metadata["Name"], export.Metadata["Description"], export.Metadata["Type"]);
            }

            InvokeSAPMethod read;
            CreateSAPScope scope = Scope(args[0], args[1], args[2], args[3], args[4], out read);
            try
            {
                WorkflowInvoker.Invoke((Activity)scope);
                foreach (Equipment equipment in (Equipment[])read.OutArguments.Get(null)[typeof(Equipment[])])
                {
                    Console.WriteLine("Equipment {0}: {1}", equipment.Number, equipment.Description);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SAP call failed: {0}", ex.GetBaseException().Message);
            }

            var outputs = WorkflowInvoker.Invoke((Activity)new FormatLeadingZeros
            {
                Input = new InArgument<string>(args[5]),
                Length = new InArgument<int>(int.Parse(args[6]))
            });
            Console.WriteLine("FormatLeadingZeros: {0}", outputs["Output"]);
            return 0;
        }

        /// <summary>
        /// The plug-in's exports of IUbikPlugin. Where some of its types do not load (the WPF
        /// designers under Mono), the types that do are composed.
        /// </summary>
        public static IEnumerable<Lazy<IUbikPlugin, IDictionary<string, object>>> Plugins()
        {
            Assembly plugin = typeof(SAPInterfaceModule).Assembly;
            ComposablePartCatalog catalog;
            try
            {
                plugin.GetTypes();
                catalog = new AssemblyCatalog(plugin);
            }
            catch (ReflectionTypeLoadException ex)
            {
                catalog = new TypeCatalog(ex.Types.Where(t => t != null));
            }
            return new CompositionContainer(catalog).GetExports<IUbikPlugin, IDictionary<string, object>>();
        }

        /// <summary>
        /// A scope that changes the equipment numbered by the UBIK object's name and reads it back.
        /// </summary>
        public static CreateSAPScope Scope(string uri, string user, string password, string name, string description, out InvokeSAPMethod read)
        {
            var ubikObject = new InArgument<BaseClass>(new BaseClass { Name = name });
            var change = Invoke("ChangeEquipment", ubikObject, "Equipment",
                new Equipment { Number = "UBIKObject.Name", Description = "\"" + description.Replace("\"", "\"\"") + "\"" });
            read = Invoke("ReadEquipment", ubikObject, "Numbers", new object[] { "UBIKObject.Name" });
            return new CreateSAPScope { ServerURI = uri, UserName = user, Password = password, Activities = { change, read } };
        }

        /// <summary>
        /// An InvokeSAPMethod of an EquipmentModule method whose argument value, a VB expression,
        /// is stored as the designer stores it: in the method's "M" template, serialized, Base64.
        /// </summary>
        public static InvokeSAPMethod Invoke(string method, InArgument<BaseClass> ubikObject, string argument, object value)
        {
            Type module = typeof(EquipmentModule);
            var arguments = (Dictionary<string, SAPArgumentItem>)module.InvokeMember("M" + method, BindingFlags.InvokeMethod, null, Activator.CreateInstance(module), null);
            arguments[argument].Value = value;
            return new InvokeSAPMethod
            {
                Module = module,
                Method = method,
                UBIKObject = ubikObject,
                InArguments = new InArgument<string>(Convert.ToBase64String(arguments.ToBinary()))
            };
        }
    }
}
