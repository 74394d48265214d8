/*
 * Window that collects a user, password and URI and raises ExecuteClicked when Execute is pressed.
 * Assigning Result shows one tab per type, each holding a CmpParameterEditor loaded with that
 * type's value. Closing only hides the window, so the same instance and its entered values can be
 * shown again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SAPInterface;

namespace UBIK.Interface.Module.SAP.Designers
{
    public partial class SAPConnectionForm : Window
    {
        public delegate void ExecuteEventHandler(object sender, EventArgs e);

        public event ExecuteEventHandler ExecuteClicked;

        /// <summary>
        /// Keyed by type; for array keys the value is expected to be an Array.
        /// </summary>
        Dictionary<Type, object> m_result;

        public SAPConnectionForm()
        {
            InitializeComponent();
        }

        public string User { get { return txtUser.Text; } }
        public string Password { get { return txtPassword.Password; } }
        public string URI { get { return txtURI.Text; } }        
        public Dictionary<Type,object> Result
        {
            get
            {
                return m_result;
            }

            // Assigning rebuilds all tabs at once from the new dictionary.
            set
            {
                m_result = value;
                LoadResult();
            }
        }       

        /// <summary>
        /// Each tab is titled with the type's short name. The editor type is set before the values
        /// are loaded, and array values are cast to object[] for SetItems. SetItems resets the type
        /// from the first element and ignores an empty array, leaving the editor as ItemType
        /// configured it.
        /// </summary>
        private void LoadResult()
        {
            tbcResult.Items.Clear();
            foreach (var result in m_result)
            {
                TabItem tabItem = new TabItem();
                tabItem.Header = result.Key.Name;
                CmpParameterEditor componentArrayEditor = new CmpParameterEditor();

                // ItemType
                componentArrayEditor.ItemType = result.Key;
                if (result.Key.IsArray)
                {
                    componentArrayEditor.SetItems(((Array)result.Value).Cast<object>().ToArray());                        
                }
                else
                {
                    componentArrayEditor.SetItem(result.Value);
                }

                // NaN means automatic size, so the editor stretches to fill its tab.
                componentArrayEditor.Height = Double.NaN;
                componentArrayEditor.Width = Double.NaN;
                tabItem.Content = componentArrayEditor;
                tbcResult.Items.Add(tabItem);
            }

            if (tbcResult.Items.Count > 0)
            {
                tbcResult.SelectedItem = tbcResult.Items[0];
            }
        }

        private void btnExecute_Click(object sender, RoutedEventArgs e)
        {
            // Handlers receive null EventArgs and read the connection data from the form's
            // properties.
            OnExecuteClicked(null);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the window object alive for reuse.
            e.Cancel = true;
            this.Hide();
        }

        private void OnExecuteClicked(EventArgs e)
        {
            if (ExecuteClicked != null)
            {
                ExecuteClicked(this, e);
            }
        }
    }
}
