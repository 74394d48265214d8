// Stand-in for the SAPInterface library (the ERP interface the activities call). Its modules talk to
// SAPSystem, a small in-process stand-in of the ERP system, since no server can be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SAPInterface
{
    [Serializable]
    public class SAPArgumentItem
    {
        public Type Type { get; set; }
        public object Value { get; set; }
    }

    [Serializable]
    public class Equipment
    {
        public string Number { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// A module's methods run in a session of the system at its URI: a call with IsSessionStart
    /// logs on and puts the session cookie into CookieContainer, later calls with that container
    /// work in the session, and a call with IsSessionEnd logs off after it. A call with no
    /// CookieContainer logs on for itself alone.
    /// </summary>
    public class SAPModule
    {
        private const string SessionCookie = "SAP_SESSIONID";

        private readonly string m_uri;
        private readonly NetworkCredential m_credentials;

        public SAPModule()
        {
        }

        public SAPModule(string uri, NetworkCredential credentials)
        {
            m_uri = uri;
            m_credentials = credentials;
        }

        public SAPModule(string uri, string user, string password)
            : this(uri, new NetworkCredential(user, password))
        {
        }

        public CookieContainer CookieContainer { get; set; }
        public bool IsSessionStart { get; set; }
        public bool IsSessionEnd { get; set; }

        protected Dictionary<Type, object> Call(Func<Dictionary<string, Equipment>, Dictionary<Type, object>> work)
        {
            SAPSystem system = SAPSystem.At(m_uri);
            lock (system)
            {
                Uri address = new Uri(m_uri);
                string session;
                if (CookieContainer == null || IsSessionStart)
                {
                    session = system.Logon(m_credentials);
                    if (CookieContainer != null)
                    {
                        CookieContainer.Add(address, new Cookie(SessionCookie, session));
                    }
                }
                else
                {
                    Cookie cookie = CookieContainer.GetCookies(address)[SessionCookie];
                    session = cookie == null ? null : cookie.Value;
                    if (!system.IsOpen(session))
                    {
                        throw new InvalidOperationException("No open session at " + m_uri);
                    }
                }

                try
                {
                    return work(system.Equipment);
                }
                finally
                {
                    if (CookieContainer == null || IsSessionEnd)
                    {
                        system.Logoff(session);
                    }
                }
            }
        }
    }

    public class EquipmentModule : SAPModule
    {
        public EquipmentModule()
        {
        }

        public EquipmentModule(string uri, NetworkCredential credentials)
            : base(uri, credentials)
        {
        }

        public EquipmentModule(string uri, string user, string password)
            : base(uri, user, password)
        {
        }

        public Dictionary<string, SAPArgumentItem> MChangeEquipment()
        {
            return new Dictionary<string, SAPArgumentItem> { { "Equipment", new SAPArgumentItem { Type = typeof(Equipment) } } };
        }

        /// <summary>
        /// Stores the equipment under its number.
        /// </summary>
        public Dictionary<Type, object> ChangeEquipment(Dictionary<string, SAPArgumentItem> arguments)
        {
            Equipment equipment = (Equipment)arguments["Equipment"].Value;
            return Call(store =>
            {
                store[equipment.Number] = equipment;
                return new Dictionary<Type, object> { { typeof(Equipment), equipment } };
            });
        }

        public Dictionary<string, SAPArgumentItem> MReadEquipment()
        {
            return new Dictionary<string, SAPArgumentItem> { { "Numbers", new SAPArgumentItem { Type = typeof(string[]) } } };
        }

        /// <summary>
        /// Returns the stored equipment of the given numbers; unknown numbers are left out.
        /// </summary>
        public Dictionary<Type, object> ReadEquipment(Dictionary<string, SAPArgumentItem> arguments)
        {
            string[] numbers = (string[])arguments["Numbers"].Value;
            return Call(store => new Dictionary<Type, object>
            {
                { typeof(Equipment[]), numbers.Where(store.ContainsKey).Select(n => store[n]).ToArray() }
            });
        }
    }

    /// <summary>
    /// The in-process stand-in of the ERP system: one per URI, holding its equipment and its open
    /// sessions.
    /// </summary>
    internal class SAPSystem
    {
        private static readonly Dictionary<string, SAPSystem> s_systems = new Dictionary<string, SAPSystem>();

        private readonly HashSet<string> m_sessions = new HashSet<string>();

        internal readonly Dictionary<string, Equipment> Equipment = new Dictionary<string, Equipment>();

        internal static SAPSystem At(string uri)
        {
            lock (s_systems)
            {
                SAPSystem system;
                if (!s_systems.TryGetValue(uri, out system))
                {
                    s_systems[uri] = system = new SAPSystem();
                }
                return system;
            }
        }

        internal string Logon(NetworkCredential credentials)
        {
            if (credentials == null || string.IsNullOrEmpty(credentials.UserName))
            {
                throw new UnauthorizedAccessException("Logon refused: no user name given");
            }
            string session = Guid.NewGuid().ToString("N");
            m_sessions.Add(session);
            return session;
        }

        internal bool IsOpen(string session)
        {
            return session != null && m_sessions.Contains(session);
        }

        internal void Logoff(string session)
        {
            m_sessions.Remove(session);
        }
    }
}
