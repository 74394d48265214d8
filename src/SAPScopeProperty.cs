/*
 * Workflow execution property that carries an SAP endpoint URI, network credentials and a cookie
 * container, so activities running inside one scope can share a session. The values are set only
 * through the constructor and are read-only afterwards, and the per-thread hooks do nothing.
 */
using System.Activities;
using System.Net;

namespace UBIK.Interface.Module.SAP
{
    /// <summary>
    /// The Execution Property class for the
    /// </summary>
    public class SAPScopeProperty : IExecutionProperty
    {
        /// <summary>
        /// Fixed name under which this property is registered and looked up among execution
        /// properties.
        /// </summary>
        public const string Name = "SAPScopeProperty";

        private string m_uri = "";
        private string m_user = ",";
        private string m_password = "";

        private NetworkCredential m_credentials;
        private CookieContainer m_cookieContainer;

        /// <summary>
        /// Leaves Credentials and CookieContainer null and URI empty.
        /// </summary>
        public SAPScopeProperty()
        {
        }

        public SAPScopeProperty(string uri, string user, string password, CookieContainer container)
        {
            m_uri = uri;
            m_user = user;
            m_password = password;
            // Credentials are built once from the given user and password.
            m_credentials = new NetworkCredential(m_user, m_password);
            // The container is kept as passed, so cookies are shared with whoever supplied it.
            m_cookieContainer = container;
        }

        public string URI
        {
            get
            {
                return m_uri;
            }
        }

        public NetworkCredential Credentials
        {
            get
            {
                return m_credentials;
            }
        }

        public CookieContainer CookieContainer
        {
            get
            {
                return m_cookieContainer;
            }
        }

        #region IExecutionProperty Members

        /// <summary>
        /// Called by the workflow runtime around thread work; nothing here is bound to a thread, so
        /// no cleanup is needed.
        /// </summary>
        public void CleanupWorkflowThread()
        {
        }

        public void SetupWorkflowThread()
        {
        }

        #endregion
    }
}
