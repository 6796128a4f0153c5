using System;

namespace KNmPgrnoBD
{
    /// <summary>
    /// COM clients bind to this interface by GUID, so the GUID and the member order must stay fixed
    /// for clients that are already registered.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("ABF5EBBE-0000-4BC4-B625-EB866C6F1703")]
    public interface IAppServerFacade
    {
        /// <summary>
        /// Stores the server's host and port and opens a new channel. Call it before any other
        /// member, because every forwarded call uses that channel.
        /// </summary>
        void Set_Appserver(string host, string port);
        /// <summary>
        /// Returns the server's login result. The arguments are kept so the component can log in
        /// again by itself after a lost connection.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
