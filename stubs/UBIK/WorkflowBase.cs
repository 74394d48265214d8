// Stand-in for the workflow host's UBIK.WorkflowBase: the activity markers, the toolbox category and the
// expression evaluator. Evaluate compiles the expression with the Visual Basic compiler and runs it.
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;

namespace UBIK.WorkflowBase
{
    public interface IUBIKActivity
    {
    }

    public interface IUBIKNestableActivity
    {
    }

    public static class Invoker
    {
        /// <summary>
        /// Compiles a function whose parameters are the entries of values (typed by each value's
        /// run-time type) and whose body returns the expression, then runs it.
        /// </summary>
        public static TResult Evaluate<TValue, TResult>(Dictionary<string, TValue> values, string expression, List<Assembly> references, WorkflowDataContext dataContext)
        {
            values = values ?? new Dictionary<string, TValue>();
            var types = values.Values.Select(v => v == null ? typeof(TValue) : v.GetType()).ToList();
            string source = string.Format(
                "Public Module Expression\r\n" +
                "    Public Function Evaluate({0}) As {1}\r\n" +
                "        Return {2}\r\n" +
                "    End Function\r\n" +
                "End Module\r\n",
                string.Join(", ", values.Keys.Select((name, i) => name + " As " + TypeName(types[i]))),
                TypeName(typeof(TResult)),
                expression);

            var assemblies = references.Concat(types.Select(t => t.Assembly)).Concat(new[] { typeof(object).Assembly, typeof(Uri).Assembly, typeof(TResult).Assembly });
            var compilation = VisualBasicCompilation.Create(
                "Expression" + Guid.NewGuid().ToString("N"),
                new[] { VisualBasicSyntaxTree.ParseText(source) },
                assemblies.Distinct().Select(a => MetadataReference.CreateFromFile(a.Location)),
                new VisualBasicCompilationOptions(OutputKind.DynamicallyLinkedLibrary, embedVbCoreRuntime: true));

            using (var stream = new MemoryStream())
            {
                var emitted = compilation.Emit(stream);
                if (!emitted.Success)
                {
                    throw new InvalidOperationException(string.Format("The expression '{0}' does not compile: {1}", expression,
                        string.Join("; ", emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.GetMessage()).Distinct())));
                }
                var function = Assembly.Load(stream.ToArray()).GetType("Expression").GetMethod("Evaluate");
                try
                {
                    return (TResult)function.Invoke(null, values.Values.Cast<object>().ToArray());
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            }
        }

        private static string TypeName(Type type)
        {
            return "Global." + type.FullName.Replace('+', '.');
        }
    }
}

namespace UBIK.WorkflowBase.Attributes
{
    /// <summary>
    /// The toolbox category of an activity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CategoryAttribute : Attribute
    {
        public CategoryAttribute(string category)
        {
            Category = category;
        }

        public string Category { get; private set; }
    }
}
