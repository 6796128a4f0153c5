// Stand-in for the application server, the other end of ServiceReference.IKNmPgrnoWCF, which can't
// be had here. Each session logs in with [user, password]; answers are computed from what is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmPgrnoBD.ServiceReference;

namespace KNmPgrnoWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmPgrnoWCFStub : IKNmPgrnoWCF
    {
        /// <summary>Rows per provider name, kept for the life of the process.</summary>
        static readonly Dictionary<string, List<object>> Rows = new Dictionary<string, List<object>>();

        /// <summary>Program codes received by ActualizarSalidas.</summary>
        public static readonly List<string> Salidas = new List<string>();

        string user;
        string company;

        public static ServiceHost Start(int port)
        {
            ServiceHost host = new ServiceHost(typeof(KNmPgrnoWCFStub));
            host.AddServiceEndpoint(typeof(IKNmPgrnoWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/" + typeof(IKNmPgrnoWCF).Name);
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("Listening at net.tcp://localhost:" + args[0] + "/" + typeof(IKNmPgrnoWCF).Name);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        void LoggedIn()
        {
            if (user == null)
                throw new FaultException("Session is not logged in");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = pDataIN.Length > 0 ? pDataIN[0] as string : null;
            string password = pDataIN.Length > 1 ? pDataIN[1] as string : null;
            pDataOUT = null;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
            {
                pStError = "User and password are required";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
            Console.WriteLine("ActualizarSalidas " + pStCodProg);
            lock (Salidas) Salidas.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(code => (object)(code + " " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            company = pDataIN[0] as string;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            string sql = pDataIN[0] as string;
            pDataOUT = null;
            if (string.IsNullOrEmpty(sql))
            {
                pStError = "Empty statement";
                return 1;
            }
            pDataOUT = new object[] { sql, user, company };
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            LoggedIn();
            lock (Rows)
            {
                if (!Rows.ContainsKey(ProviderName))
                    Rows[ProviderName] = new List<object>();
                Rows[ProviderName].Add(Delta);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            LoggedIn();
            object[] rows;
            lock (Rows)
            {
                if (!Rows.ContainsKey(ProviderName))
                    throw new FaultException("No rows for provider " + ProviderName);
                rows = Rows[ProviderName].Take(Count == -1 ? int.MaxValue : Count).ToArray();
            }
            RecsOut = rows.Length;
            // Joined into one string: Mono's WCF drops an operation's known types, so an object[]
            // can't cross where the contract declares object.
            return string.Join(",", rows);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            LoggedIn();
            return Data.Length;
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            lock (Rows) return string.Join(",", Rows.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            LoggedIn();
            lock (Rows) return Rows.ContainsKey(ProviderName) ? Rows[ProviderName].Count : 0;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            LoggedIn();
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            LoggedIn();
            OwnerData = CommandText;
        }
    }
}
