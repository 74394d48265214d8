/*
 * Runs the child activities in Activities one after another inside a shared context. Before they
 * start, it publishes a SAPScopeProperty with the server URI, user name, password and a new
 * CookieContainer, which descendants look up by name. The first InvokeSAPMethod child is flagged
 * as session start and the last as session end; with a single such child, both flags land on that
 * one instance. Each child's completion callback schedules the next child, using the index kept in
 * `current`. Result is set to false during Execute, before any child has run.
 */
using System;
using System.Activities;
using System.Activities.Validation;
using UBIK.WorkflowBase.Attributes;
using System.ComponentModel.Composition;
using UBIK.Injection;
using System.ComponentModel;
using UBIK.WorkflowBase;
using System.Linq;
using System.Collections.ObjectModel;
using System.Net;
using System.Runtime.CompilerServices;

namespace UBIK.Interface.Module.SAP.Activities
{
    [Export(typeof(IUbikPlugin))]
    [ExportMetadata("ID", "E3FDCB41-7D9E-43B0-B2F1-867059F7F405")]
    [ExportMetadata("Type", typeof(UBIK.Interface.Module.SAP.Activities.CreateSAPScope))]
    [ExportMetadata("Name", "CreateSAPScope")]
    [ExportMetadata("Description", "Creation of an SAP Scope")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    [UBIK.WorkflowBase.Attributes.Category("UBIK SAP Interface")]
    [Designer(typeof(Designers.SAPScopeDesigner))]
    public class CreateSAPScope : NativeActivity<bool>, IUBIKActivity, IUBIKNestableActivity
    {
        #region Public Properties

        [Browsable(false)]
        public Collection<Activity> Activities { get; set; }
        [Browsable(false)]
        public Collection<Variable> Variables { get; set; }
        public String ServerURI { get; set; }
        public String UserName { get; set; }
        [PasswordPropertyText(true)]
        public String Password { get; set; }
        #endregion
        public CreateSAPScope()
        {
            Activities = new Collection<Activity>();
            Variables = new Collection<Variable>();
        }

        /// <summary>
        /// Index of the most recently scheduled child. Its default of 0 matches Activities[0],
        /// which Execute schedules first.
        /// </summary>
        private Variable<int> current = new Variable<int> { Default = 0 };
        private Guid m_uid = Guid.Empty;

        public Guid ExecutionId
        {
            get { return m_uid; }
            private set { m_uid = value; }
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Declaring the variable in metadata gives each activity instance its own copy;
            // without it the runtime rejects Get and Set on `current`.
            metadata.AddImplementationVariable(current);
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            bool result = false;
            // Registering the property here makes it visible to every descendant through
            // Properties.Find. A fresh CookieContainer per execution means all children of one run
            // share cookies, and separate runs do not.
            context.Properties.Add(SAPScopeProperty.Name, new SAPScopeProperty(ServerURI, UserName, Password, new CookieContainer()));
            if (Activities.Count > 0)
            {

                //First activity has to assure the first login and is marked as session start
                var firstActivity = Activities.FirstOrDefault(a => a is InvokeSAPMethod) as InvokeSAPMethod;

                if (firstActivity != null)
                {
                    firstActivity.IsSessionStart = true;
                }

                //Last activity is maked as session end
                var lastActivity = Activities.LastOrDefault(a => a is InvokeSAPMethod) as InvokeSAPMethod;
                if (lastActivity != null)
                {
                    lastActivity.IsSessionEnd = true;
                }

                // Only the first child is started here; OnChildCompleted starts the rest. With an
                // empty Activities collection nothing is scheduled and the scope completes at
                // once.
                context.ScheduleActivity(Activities[0], OnChildCompleted);
            }
            Result.Set(context, result);
        }

        private void OnChildCompleted(NativeActivityContext context, ActivityInstance completed)
        {
            // With three children, the first completion gives index 1, which schedules child 1 and
            // stores 1. After child 2 completes, index is 3, which is not below 3, so nothing more
            // runs and the scope completes.
            int index = current.Get(context) + 1;

            if (index < Activities.Count)
            {
                context.ScheduleActivity(Activities[index], OnChildCompleted);
                current.Set(context, index);
            }
        }
    }
}
