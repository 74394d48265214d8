// Run-time stand-in for System.Activities (Workflow Foundation 4), which Mono lacks and no registry
// serves. It holds only the members that the plug-in, the example and the tests call, with the real
// signatures. A run caches metadata down the tree, then executes the root and the children it
// schedules one at a time. Argument and variable values stay on their objects, one run at a time.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    public interface IExecutionProperty
    {
        /// <summary>
        /// This stub's run never calls SetupWorkflowThread or CleanupWorkflowThread, whereas
        /// Workflow Foundation calls them around the work done in the scope of the activity that
        /// added the property.
        /// </summary>
        void SetupWorkflowThread();
        void CleanupWorkflowThread();
    }

    public delegate void CompletionCallback(NativeActivityContext context, ActivityInstance completedInstance);

    public class InvalidWorkflowException : Exception
    {
        public InvalidWorkflowException(string message)
            : base(message)
        {
        }
    }

    public abstract class Activity
    {
        internal Activity Parent { get; set; }

        internal virtual void InternalCacheMetadata(WorkflowRun run)
        {
        }

        internal virtual void InternalExecute(NativeActivityContext context)
        {
        }

        internal virtual void InternalAbort(NativeActivityAbortContext context)
        {
        }
    }

    public abstract class Activity<TResult> : Activity
    {
        public OutArgument<TResult> Result { get; set; }

        public static implicit operator Activity<TResult>(TResult constValue)
        {
            return new Literal<TResult> { Value = constValue };
        }
    }

    internal sealed class Literal<T> : Activity<T>
    {
        internal T Value;
    }

    public abstract class NativeActivity<TResult> : Activity<TResult>
    {
        protected abstract void Execute(NativeActivityContext context);

        /// <summary>
        /// Finds by reflection over the public properties the child activities, the variables and
        /// the arguments; an unset argument property gets an empty argument.
        /// </summary>
        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
            foreach (PropertyInfo property in GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                object value = property.GetValue(this, null);
                if (value == null && typeof(Argument).IsAssignableFrom(property.PropertyType) && property.CanWrite)
                {
                    property.SetValue(this, Activator.CreateInstance(property.PropertyType), null);
                }
                else if (value is Activity)
                {
                    metadata.Run.Cache((Activity)value, this);
                }
                else if (value is IEnumerable<Activity>)
                {
                    foreach (Activity child in (IEnumerable<Activity>)value)
                    {
                        metadata.Run.Cache(child, this);
                    }
                }
                else if (value is IEnumerable<Variable>)
                {
                    metadata.Run.Variables.AddRange((IEnumerable<Variable>)value);
                }
            }
        }

        protected virtual void Abort(NativeActivityAbortContext context)
        {
        }

        internal override void InternalCacheMetadata(WorkflowRun run)
        {
            CacheMetadata(new NativeActivityMetadata(this, run));
        }

        internal override void InternalExecute(NativeActivityContext context)
        {
            Execute(context);
        }

        internal override void InternalAbort(NativeActivityAbortContext context)
        {
            Abort(context);
        }
    }

    public struct NativeActivityMetadata
    {
        private readonly Activity m_activity;
        internal readonly WorkflowRun Run;

        internal NativeActivityMetadata(Activity activity, WorkflowRun run)
        {
            m_activity = activity;
            Run = run;
        }

        public void AddImplementationVariable(Variable variable)
        {
            Run.Variables.Add(variable);
        }

        public void AddValidationError(string validationErrorMessage)
        {
            Run.Errors.Add(string.Format("'{0}': {1}", m_activity.GetType().Name, validationErrorMessage));
        }
    }

    public sealed class ActivityInstance
    {
        internal ActivityInstance(Activity activity, ActivityInstance parent, CompletionCallback onCompleted)
        {
            Activity = activity;
            Parent = parent;
            OnCompleted = onCompleted;
            Properties = new ExecutionProperties(parent == null ? null : parent.Properties);
        }

        public Activity Activity { get; private set; }
        internal ActivityInstance Parent { get; private set; }
        internal CompletionCallback OnCompleted { get; private set; }
        internal ExecutionProperties Properties { get; private set; }
        internal int PendingChildren { get; set; }
    }

    /// <summary>
    /// The properties that an activity adds are found by Find in that activity and its
    /// descendants.
    /// </summary>
    public sealed class ExecutionProperties
    {
        private readonly ExecutionProperties m_parent;
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        internal ExecutionProperties(ExecutionProperties parent)
        {
            m_parent = parent;
        }

        public void Add(string name, object property)
        {
            m_properties.Add(name, property);
        }

        public object Find(string name)
        {
            object property;
            if (m_properties.TryGetValue(name, out property))
            {
                return property;
            }
            return m_parent == null ? null : m_parent.Find(name);
        }
    }

    public sealed class WorkflowDataContext
    {
        internal WorkflowDataContext()
        {
        }
    }

    public class ActivityContext
    {
        internal ActivityContext(ActivityInstance instance)
        {
            Instance = instance;
        }

        internal ActivityInstance Instance { get; private set; }

        public WorkflowDataContext DataContext
        {
            // This stub gives a new, empty context on each read, with no arguments or variables in
            // it; in Workflow Foundation, DataContext exposes the arguments and variables in scope
            // of the current activity.
            get { return new WorkflowDataContext(); }
        }
    }

    public class NativeActivityContext : ActivityContext
    {
        private readonly WorkflowRun m_run;

        internal NativeActivityContext(WorkflowRun run, ActivityInstance instance)
            : base(instance)
        {
            m_run = run;
        }

        public ExecutionProperties Properties
        {
            get { return Instance.Properties; }
        }

        public ActivityInstance ScheduleActivity(Activity activity, CompletionCallback onCompleted)
        {
            return m_run.Schedule(activity, Instance, onCompleted);
        }
    }

    public sealed class NativeActivityAbortContext : ActivityContext
    {
        internal NativeActivityAbortContext(ActivityInstance instance, Exception reason)
            : base(instance)
        {
            Reason = reason;
        }

        public Exception Reason { get; private set; }
    }

    public abstract class Argument
    {
        internal object Value;
    }

    public abstract class InArgument : Argument
    {
    }

    public sealed class InArgument<T> : InArgument
    {
        public InArgument()
        {
        }

        public InArgument(T constValue)
        {
            Value = constValue;
        }

        public T Get(ActivityContext context)
        {
            return Value == null ? default(T) : (T)Value;
        }
    }

    public abstract class OutArgument : Argument
    {
    }

    public sealed class OutArgument<T> : OutArgument
    {
        public T Get(ActivityContext context)
        {
            return Value == null ? default(T) : (T)Value;
        }

        public void Set(ActivityContext context, T value)
        {
            Value = value;
        }
    }

    public abstract class Variable
    {
        internal abstract void Reset();
    }

    public sealed class Variable<T> : Variable
    {
        private T m_value;

        public Activity<T> Default { get; set; }

        public T Get(ActivityContext context)
        {
            return m_value;
        }

        public void Set(ActivityContext context, T value)
        {
            m_value = value;
        }

        internal override void Reset()
        {
            Literal<T> literal = Default as Literal<T>;
            // Only a Literal default, such as one made by the implicit conversion from a T value,
            // is used here; any other Default activity leaves default(T), whereas Workflow
            // Foundation evaluates whatever expression Default holds.
            m_value = literal == null ? default(T) : literal.Value;
        }
    }

    public static class WorkflowInvoker
    {
        /// <summary>
        /// Runs the workflow to its end and returns the root's out arguments by name.
        /// </summary>
        public static IDictionary<string, object> Invoke(Activity workflow)
        {
            new WorkflowRun().Run(workflow);
            return workflow.GetType().GetProperties()
                .Where(p => typeof(OutArgument).IsAssignableFrom(p.PropertyType))
                .ToDictionary(p => p.Name, p => ((Argument)p.GetValue(workflow, null)).Value);
        }
    }

    internal sealed class WorkflowRun
    {
        internal readonly List<string> Errors = new List<string>();
        internal readonly List<Variable> Variables = new List<Variable>();

        private readonly Stack<ActivityInstance> m_scheduled = new Stack<ActivityInstance>();
        private readonly List<ActivityInstance> m_executing = new List<ActivityInstance>();

        internal void Cache(Activity activity, Activity parent)
        {
            activity.Parent = parent;
            activity.InternalCacheMetadata(this);
        }

        internal ActivityInstance Schedule(Activity activity, ActivityInstance parent, CompletionCallback onCompleted)
        {
            ActivityInstance instance = new ActivityInstance(activity, parent, onCompleted);
            if (parent != null)
            {
                parent.PendingChildren++;
            }
            m_scheduled.Push(instance);
            return instance;
        }

        /// <summary>
        /// When an activity throws, each activity still executing is aborted, innermost first,
        /// and the exception reaches the caller.
        /// </summary>
        internal void Run(Activity root)
        {
            Cache(root, null);
            if (Errors.Count > 0)
            {
                throw new InvalidWorkflowException("The following errors were encountered while processing the workflow tree:"
                    + string.Concat(Errors.Select(e => Environment.NewLine + e)));
            }
            foreach (Variable variable in Variables)
            {
                // Each variable gets its default only once per run, before anything executes; in
                // Workflow Foundation, a variable's location is created afresh, with its default,
                // each time the activity that declares it runs.
                variable.Reset();
            }

            Schedule(root, null, null);
            try
            {
                while (m_scheduled.Count > 0)
                {
                    ActivityInstance instance = m_scheduled.Pop();
                    m_executing.Add(instance);
                    instance.Activity.InternalExecute(new NativeActivityContext(this, instance));
                    CompleteIfDone(instance);
                }
            }
            catch (Exception ex)
            {
                for (int i = m_executing.Count - 1; i >= 0; i--)
                {
                    m_executing[i].Activity.InternalAbort(new NativeActivityAbortContext(m_executing[i], ex));
                }
                throw;
            }
        }

        private void CompleteIfDone(ActivityInstance instance)
        {
            if (instance.PendingChildren > 0)
            {
                return;
            }
            m_executing.Remove(instance);
            ActivityInstance parent = instance.Parent;
            if (parent != null)
            {
                parent.PendingChildren--;
                if (instance.OnCompleted != null)
                {
                    instance.OnCompleted(new NativeActivityContext(this, parent), instance);
                }
                CompleteIfDone(parent);
            }
        }
    }
}
