/*
 * Code-behind for the InvokeSAPMethod designer, where a module, method and parameter values are
 * picked and saved into the activity's model. Controls are captured in their Loaded handlers. The
 * module, method and parameter lists are rebuilt whenever a drop-down opens. Parameters come from
 * a companion method named "M" plus the method name, or from the stored InArguments when the saved
 * Method matches. Each parameter gets a cached CmpParameterEditor; Store writes the editor values
 * into Module, Method and InArguments. Execute opens a connection form whose Execute event creates
 * the module with URI, user and password, evaluates the editor expressions, runs the method and
 * hands the result back to the form.
 */
using SAPInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.ComponentModel.Composition;
using UBIK.Kernel;
using UBIK.WorkflowBase;
using System.Activities;
using System.Activities.Presentation.Model;

namespace UBIK.Interface.Module.SAP.Designers
{
    /// <summary>
    /// Interaction logic for InvokeSAPMethodDesigner.xaml
    /// </summary>
    public partial class InvokeSAPMethodDesigner
    {
        /// <summary>
        /// These control fields are assigned in the matching Loaded handlers, not by
        /// InitializeComponent, and stay null until those handlers fire.
        /// </summary>
        private ComboBox cbSAPModule;
        private ComboBox cbSAPMethod;
        private ComboBox cbSAPParameter;
        private Grid grdParameter;
        private Grid stpParameters;
        /// <summary>
        /// Keyed by the simple type name, so two module types with the same Name in different
        /// namespaces make Add throw.
        /// </summary>
        private Dictionary<string, Type> m_moduleList;
        /// <summary>
        /// Keyed by method name; two qualifying overloads with the same name would make Add throw.
        /// </summary>
        private Dictionary<string, MethodInfo> m_methodList;
        /// <summary>
        /// Caches one editor per parameter name for the current module and method.
        /// ConstructArguments reads only this cache, so only parameters whose editor has been
        /// opened are written back.
        /// </summary>
        private Dictionary<string, CmpParameterEditor> m_parameterList;
        private string m_currentModule;
        private string m_currentMethod;
        private Dictionary<string, SAPArgumentItem> m_currentArguments;
        private SAPConnectionForm m_connectionForm;

        public InvokeSAPMethodDesigner()
        {
            InitializeComponent();
            m_parameterList = new Dictionary<string, CmpParameterEditor>();
        }

        #region Private Functions

        private void LoadClassList()
        {
            m_moduleList = new Dictionary<string, Type>();
            // Only public, non-abstract types from the SAPModule assembly that derive from
            // SAPModule are listed.
            foreach(Type t in typeof(SAPModule).Assembly.GetTypes())
            {
                if (typeof(SAPModule).IsAssignableFrom(t) && IsExposedModule(t))
                {
                    m_moduleList.Add(t.Name, t);
                }
            }
            cbSAPModule.ItemsSource = m_moduleList.Keys;
        }

        private void LoadMethodList()
        {
            if (!string.IsNullOrEmpty(m_currentModule))
            {
                m_methodList = new Dictionary<string, MethodInfo>();
                // NonPublic is requested, but IsExecutableMethod requires IsPublic, so only public
                // instance methods, inherited ones included, reach the list.
                foreach(MethodInfo method in m_moduleList[m_currentModule].GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (IsExecutableMethod(method))
                    {
                        m_methodList.Add(method.Name, method);
                    }
                }
                cbSAPMethod.ItemsSource = m_methodList.Keys;
            }
        }

        private void LoadParameterList()
        {
            if (string.IsNullOrEmpty(m_currentModule) || string.IsNullOrEmpty(m_currentMethod))
                return;
            Type t = m_moduleList[m_currentModule];
            // For a method named X, the parameter template comes from calling "MX" with no
            // arguments on an instance built with the parameterless constructor.
            string name = "M" + m_currentMethod;
            object obj = Activator.CreateInstance(t);
            m_currentArguments = t.InvokeMember(name, 
                BindingFlags.InvokeMethod, 
                null, obj, null) as Dictionary<string, SAPArgumentItem>;
            // The stored Base64 text is read from the InArguments expression and decoded back into
            // a dictionary.
            InArgument<string> arguments = ModelItem.Properties["InArguments"].ComputedValue as InArgument<string>;
            if (arguments != null)
            {
                Dictionary<string, SAPArgumentItem> tempArguments = (Convert.FromBase64String(arguments.Expression.ToString()).FromBinary() as Dictionary<string, SAPArgumentItem>);
                // Saved values replace the template only when the model's Method equals the
                // current selection, so choosing a different method shows that method's fresh
                // template.
                if (tempArguments != null && m_currentMethod == ModelItem.Properties["Method"].ComputedValue.ToString())
                    m_currentArguments = tempArguments;
            }
            
            // Binding the dictionary makes each item a KeyValuePair<string, SAPArgumentItem>,
            // which cbSAPParameter_SelectionChanged casts back.
            cbSAPParameter.ItemsSource = m_currentArguments;
        }

        /// <summary>
        /// A module is exposed when it is a public, non-abstract subclass of SAPModule.
        /// </summary>
        private bool IsExposedModule(Type type)
        {
            return type.IsPublic && !type.IsAbstract && type.IsSubclassOf(typeof(SAPModule));
        }

        /// <summary>
        /// A method is executable when it is public, takes the argument dictionary and returns the
        /// result dictionary: the form that InvokeSAPMethod invokes by name.
        /// </summary>
        private bool IsExecutableMethod(MethodInfo method)
        {
            ParameterInfo[] parameters = method.GetParameters();
            return method.IsPublic
                && parameters.Length == 1
                && parameters[0].ParameterType == typeof(Dictionary<string, SAPArgumentItem>)
                && method.ReturnType == typeof(Dictionary<Type, object>);
        }

        #endregion

        #region Event Methods

        private void cbSAPModule_DropDownOpened(object sender, EventArgs e)
        {
            LoadClassList();
        }

        private void cbSAPMethod_DropDownOpened(object sender, EventArgs e)
        {
            LoadMethodList();
            // Clearing the selection raises SelectionChanged, which empties the editor panel.
            cbSAPParameter.SelectedItem = null;
        }

        private void cbSAPParameter_DropDownOpened(object sender, EventArgs e)
        {
            LoadParameterList();
        }

        private void cbSAPModule_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            m_currentModule = cbSAPModule.SelectedItem as string;
            // Cached editors are discarded so editors built for the previous module are not
            // written into a different argument dictionary.
            m_parameterList = new Dictionary<string, CmpParameterEditor>();
        }

        private void cbSAPMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            m_currentMethod = cbSAPMethod.SelectedItem as string;
            // Same reset as for a module change; editors belong to one method's parameters.
            m_parameterList = new Dictionary<string, CmpParameterEditor>();
        }

        private void cbSAPParameter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            stpParameters.Children.Clear();
            // The panel is sized before the editor is added, because GetParameterListEditor copies
            // stpParameters.Width into new editors.
            stpParameters.Width = grdParameter.Width;
            if (cbSAPParameter.SelectedItem != null)
            {
                stpParameters.Children.Add(GetParameterListEditor((KeyValuePair<string, SAPArgumentItem>)cbSAPParameter.SelectedItem));
            }
            else
            {
                stpParameters.Children.Clear();
            }
        }

        private void cbSAPMethod_Loaded(object sender, RoutedEventArgs e)
        {
            cbSAPMethod = sender as ComboBox;
            LoadMethodList();
            // Restores the saved method. If it is no longer in the list, IndexOf returns -1 and
            // nothing is selected.
            int index = cbSAPMethod.Items.IndexOf(ModelItem.Properties["Method"].ComputedValue);
            if (index > -1)
            {
                cbSAPMethod.SelectedItem = cbSAPMethod.Items[index];
            }
        }

        private void cbSAPModule_Loaded(object sender, RoutedEventArgs e)
        {
            cbSAPModule = (sender as ComboBox);
            LoadClassList();

            // Module is stored as a Type and matched to the list by its Name, the same key
            // LoadClassList uses.
            if ((Type)ModelItem.Properties["Module"].ComputedValue != null)
            {
                int index = cbSAPModule.Items.IndexOf(((Type)ModelItem.Properties["Module"].ComputedValue).Name);
                if (index > -1)
                {
                    cbSAPModule.SelectedItem = cbSAPModule.Items[index];
                }
            }
        }

        private void cbSAPParameter_Loaded(object sender, RoutedEventArgs e)
        {
            cbSAPParameter = (sender as ComboBox);
        }

        private void stpParameters_Loaded(object sender, RoutedEventArgs e)
        {
            stpParameters = sender as Grid;
        }

        private void grdParameter_Loaded(object sender, RoutedEventArgs e)
        {
            grdParameter = sender as Grid;
        }

        /// <summary>
        /// Returns the cached editor for a parameter name, or builds one. ByRef types are
        /// unwrapped, so Int32&amp; is edited as Int32, while String[] keeps its array type and its
        /// current values are loaded item by item through SetItems. Every other type is used as is.
        /// </summary>
        private CmpParameterEditor GetParameterListEditor(KeyValuePair<string, SAPArgumentItem> parameter)
        {
            CmpParameterEditor result = null;
            
            if (m_parameterList.ContainsKey(parameter.Key))
            {
                result = m_parameterList[parameter.Key];
            }
            else
            {
                result = new CmpParameterEditor();
                Type type = null;
                if (parameter.Value.Type == typeof(System.String))
                {
                    type = parameter.Value.Type;
                }
                else if (parameter.Value.Type.HasElementType)
                {
                    if (parameter.Value.Type.IsByRef)
                    {
                        type = parameter.Value.Type.GetElementType();
                    }
                    else
                    {
                        type = parameter.Value.Type;
                    }
                }
                else
                {
                    type = parameter.Value.Type;
                }
                result.ItemType = type;
                if (parameter.Value.Value != null)
                {
                    if (type.IsArray)
                    {
                        result.SetItems(((Array)parameter.Value.Value).Cast<object>().ToArray());
                    }
                    else
                    {
                        result.SetItem(parameter.Value.Value);
                    }
                }
                result.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                result.VerticalAlignment = VerticalAlignment.Stretch;
                // Uses the panel width set in cbSAPParameter_SelectionChanged, which copies
                // grdParameter's width.
                result.Width = stpParameters.Width;
                m_parameterList.Add(parameter.Key, result);
            }
            return result;
        }

        private void btnExecute_Click(object sender, RoutedEventArgs e)
        {
            // The form is created once and reused, so only its title changes between runs.
            GetConnectionForm().Title = cbSAPMethod.SelectedItem as string;
            GetConnectionForm().ShowDialog();
        }

        private void SaveSettings()
        {
            // Stores raw editor contents (Item, or Items when Item is null) without evaluating
            // them; evaluation happens at run time in InvokeSAPMethod.EvaluateArguments.
            ConstructArguments(false);
            if (!string.IsNullOrEmpty(m_currentModule))
                this.ModelItem.Properties["Module"].SetValue(m_moduleList[m_currentModule]);
            this.ModelItem.Properties["Method"].SetValue(m_currentMethod);
            if (m_currentArguments != null)
            {
                // The Base64 text of the binary form fits into a string InArgument;
                // InvokeSAPMethod reverses it with FromBase64String and FromBinary.
                string arguments = Convert.ToBase64String(m_currentArguments.ToBinary());
                this.ModelItem.Properties["InArguments"].SetValue(new InArgument<string>(arguments));
            }
        }

        /// <summary>
        /// With immediate evaluation, each editor's VB expression is evaluated now with no
        /// variables and no data context, unlike run time, where UBIKObject and the workflow
        /// DataContext are supplied.
        /// </summary>
        private void ConstructArguments(bool immediateEvaluation = true)
        {
            foreach (KeyValuePair<string,CmpParameterEditor> parameter in m_parameterList)
            {
                string value = parameter.Value.VBExpression;
                if (immediateEvaluation)
                {
                    m_currentArguments[parameter.Key].Value = Invoker.Evaluate<object, object>(null, value, 
                        new List<Assembly>(new Assembly[]{
                            typeof(SAPArgumentItem).Assembly,
                            typeof(BaseClass).Assembly, 
                            typeof(IBaseClass).Assembly}),
                        null);
                }
                else
                {
                    if (parameter.Value != null)
                    {
                        m_currentArguments[parameter.Key].Value = parameter.Value.Item != null ? parameter.Value.Item : parameter.Value.Items;
                    }
                }
            }
        }

        private void btnStore_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }

        private SAPConnectionForm GetConnectionForm()
        {
            if (m_connectionForm == null)
            {
                m_connectionForm = new SAPConnectionForm();
                // The handler is attached only when the form is first created, since the instance
                // is cached afterwards.
                m_connectionForm.ExecuteClicked += new SAPConnectionForm.ExecuteEventHandler(m_connectionForm_ExecuteClicked);
            }
            return m_connectionForm;
        }

        private void m_connectionForm_ExecuteClicked(object sender, EventArgs e)
        {
            string userName = GetConnectionForm().User;
            string password = GetConnectionForm().Password;
            string uri = GetConnectionForm().URI;
            if (string.IsNullOrEmpty(m_currentModule) || string.IsNullOrEmpty(m_currentMethod))
                return;
            // Reloads the template or stored arguments so the evaluated editor values overwrite a
            // current dictionary.
            LoadParameterList();
            ConstructArguments(true);
            Type type = m_moduleList[m_currentModule];
            // Uses a constructor that takes URI, user name and password, while run time passes the
            // scope's URI and Credentials; no CookieContainer or session flags are set here.
            object obj = Activator.CreateInstance(type, new object[]{ uri, userName, password});
            var resultsObject = type.InvokeMember(m_currentMethod, 
                BindingFlags.InvokeMethod, 
                null, obj, new object[] {m_currentArguments});
            var results = resultsObject as Dictionary<Type, object>;
            // The result dictionary is handed to the form for display, and becomes null when the
            // method returns another type.
            GetConnectionForm().Result = results;
        }

        #endregion


    }
}
