/*
 * Holds two workflow activities. FormatLeadingZeros left-pads a string with '0' up to a requested
 * length. InvokeSAPMethod only passes validation when a CreateSAPScope appears among its
 * ancestors. At run time it takes that scope's connection data, creates an instance of the
 * configured Module type and decodes its Base64 argument dictionary. It then evaluates each
 * argument against the bound UBIKObject and calls Method by name, returning the method's result
 * dictionary through OutArguments. Both activities set Result to false.
 */
using System;
using System.Activities;
using System.Activities.Validation;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Reflection;
using UBIK.Injection;
using UBIK.Kernel;
using UBIK.WorkflowBase;
using UBIK.WorkflowBase.Attributes;

namespace UBIK.Interface.Module.SAP.Activities
{
    [Export(typeof(IUbikPlugin))]
    [ExportMetadata("ID", "11886E78-89A2-4C47-8956-C66019162F8D")]
    [ExportMetadata("Type", typeof(UBIK.Interface.Module.SAP.Activities.FormatLeadingZeros))]
    [ExportMetadata("Name", "FormatLeadingZeros")]
    [ExportMetadata("Description", "Brings an ID string into SAP format (length)")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    [UBIK.WorkflowBase.Attributes.Category("UBIK SAP Interface")]
    public class FormatLeadingZeros : NativeActivity<bool>, IUBIKActivity
    {
        #region Public Properties

        public InArgument<string> Input { get; set; }
        public InArgument<int> Length { get; set; }
        public OutArgument<string> Output { get; set; }

        #endregion

        protected override void Execute(NativeActivityContext context)
        {
            bool result = false;
            string output = null;
            var length = Length.Get(context);
            var input = Input.Get(context);
            // For example, Input "4711" with Length 8 gives "00004711", and Length 4 leaves it
            // unchanged. With a null input or a Length shorter than the input, Output is null
            // rather than a truncated string.
            if (input != null && length >= input.Length)
            {
                output = input.PadLeft(length, '0');
            }
            Output.Set(context, output);
            Result.Set(context, result);
        }
    }

    [Export(typeof(IUbikPlugin))]
    [ExportMetadata("ID", "C71ED5A0-18F2-4AB6-9296-06C62268CD9A")]
    [ExportMetadata("Type", typeof(UBIK.Interface.Module.SAP.Activities.InvokeSAPMethod))]
    [ExportMetadata("Name", "InvokeSAPMethod")]
    [ExportMetadata("Description", "Invoke an SAP Method")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    [Designer(typeof(UBIK.Interface.Module.SAP.Designers.InvokeSAPMethodDesigner))]
    [UBIK.WorkflowBase.Attributes.Category("UBIK SAP Interface")]
    public class InvokeSAPMethod : NativeActivity<bool>, IUBIKActivity
    {
        #region Public Properties

        public InArgument<BaseClass> UBIKObject { get; set; }
        /// <summary>
        /// Created with Activator.CreateInstance from the scope's URI and Credentials, then cast to
        /// SAPModule; a type that is not a SAPModule leaves `module` null.
        /// </summary>
        public Type Module { get; set; }
        public string Method { get; set; }
        /// <summary>
        /// Base64 text of a binary-serialized Dictionary&lt;string, SAPArgumentItem&gt;, the form
        /// the designer's SaveSettings writes.
        /// </summary>
        public InArgument<string> InArguments { get; set; }
        public OutArgument<Dictionary<Type, object>> OutArguments { get; set; }
        /// <summary>
        /// Set by CreateSAPScope.Execute on its first and last InvokeSAPMethod children, and handed
        /// to the module before the call.
        /// </summary>
        public bool IsSessionStart { get; set; }
        public bool IsSessionEnd { get; set; }
        #endregion

        #region Overrides
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            bool success = false;
            Activity parent = this;
            do
            {
                // Parent is a non-public instance property of Activity, read through reflection.
                // The loop climbs until it finds a CreateSAPScope or reaches the root, where
                // Parent is null, so any ancestor counts, not only the direct parent.
                parent = parent.GetType().GetProperty("Parent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(parent, null) as Activity;
                success = parent != null && parent is CreateSAPScope;
            }
            while (parent != null && !success);
            if (!success)
            {
                // A validation error stops the workflow from running, and Execute depends on this,
                // since it expects Find to return the scope property.
                metadata.AddValidationError("Activity has to be embedded into a SAP Scope activity");
            }
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            bool result = false;
            //Retrieve SAP Scope Property
            SAPScopeProperty scope = context.Properties.Find(SAPScopeProperty.Name) as SAPScopeProperty;
            var module = Activator.CreateInstance(Module, new object[] { scope.URI, scope.Credentials }) as SAPInterface.SAPModule;
            // Sharing the scope's container lets this call reuse cookies set by earlier module
            // calls in the same scope run.
            module.CookieContainer = scope.CookieContainer;
            module.IsSessionStart = IsSessionStart;
            module.IsSessionEnd = IsSessionEnd;
            Dictionary<string, SAPInterface.SAPArgumentItem> arguments =
                Convert.FromBase64String(InArguments.Get(context)).FromBinary() as Dictionary<string, SAPInterface.SAPArgumentItem>;
            // Values are replaced inside the existing SAPArgumentItem objects, so the same
            // dictionary passed to the method carries the evaluated values.
            EvaluateArguments(context, arguments);

            // The method is resolved by name on the Module type and receives the whole argument
            // dictionary. A return value of any other type becomes null through the `as` cast.
            Dictionary<Type, object> results = Module.InvokeMember(Method, BindingFlags.InvokeMethod, null, module, new object[] { arguments }) as Dictionary<Type, object>;
            OutArguments.Set(context, results);
            Result.Set(context, result);
        }

        private void EvaluateArguments(NativeActivityContext context, Dictionary<string, SAPInterface.SAPArgumentItem> arguments)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            BaseClass referenceObject = UBIKObject.Get(context);
            // Expressions refer to the bound object under the name "UBIKObject".
            values.Add("UBIKObject", referenceObject);
            foreach (var argument in arguments)
            {
                // Each item's stored value is turned into VB expression text and evaluated with
                // the argument, base-class and interface assemblies referenced, plus the
                // workflow's DataContext.
                var expression = argument.Value.Value.ToVBExpression();
                object value = Invoker.Evaluate<object, object>(values, expression, new List<Assembly>(new Assembly[]{
                        typeof(SAPInterface.SAPArgumentItem).Assembly,
                        typeof(BaseClass).Assembly,
                        typeof(IBaseClass).Assembly }),
                       context.DataContext
                );
                // The indexer is only read and the item's property is assigned, so the dictionary
                // itself is unchanged and the foreach keeps enumerating.
                arguments[argument.Key].Value = value;
            }
        }

        protected override void Cancel(NativeActivityContext context)
        {
            Console.WriteLine("Cancel");
            if (context.IsCancellationRequested)
            {
                Console.WriteLine("IsCancellationRequested");
                context.CancelChildren();
            }
        }

        protected override void Abort(NativeActivityAbortContext context)
        {
            // The base abort runs first; the reason's message is then written to the console.
            base.Abort(context);
            Console.WriteLine("Abort Reason: {0}", context.Reason.Message);
        }
        #endregion
    }
}
