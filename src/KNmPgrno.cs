/*
 * Exposes a WCF service to COM clients. KNmPgrno implements both the Midas IAppServer provider
 * calls and the IAppServerFacade calls. Each member casts its COM variant arguments to the typed
 * form the channel expects, forwards them on the com channel, and turns failures into
 * COMException. Set_Appserver must run first to create the channel, and ProgramLogin should
 * follow, because it stores the login input that InicializaServer reuses to reconnect. Some
 * members handle a communication error (and a few a timeout) by rebuilding the channel, logging in
 * again with the stored host, port and input, and repeating the call once; the others only report
 * the error.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KNmPgrnoBD
{
    /// <summary>
    /// COM-registered class with a fixed class id and prog id; AutoDual exposes its public members
    /// to both late-bound and early-bound COM clients. One instance holds one channel and one login
    /// state, and all its calls share both.
    /// </summary>
    [Guid("851A0F7E-7336-4BC7-8444-52E0D5C26EC0")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmPgrnoBD.KNmPgrno")]
    public class KNmPgrno : IAppServerFacade, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Text shown to the COM caller when a connection or timeout error is turned into a COM
        /// error instead of being retried.
        /// </summary>
        string IdleSessionMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// WCF proxy channel that every member calls through; it is null until Set_Appserver runs
        /// and is replaced each time Set_Appserver or InicializaServer runs.
        /// </summary>
        ServiceReference.IKNmPgrnoWCF com;

        /// <summary>
        /// Login input kept by ProgramLogin so that InicializaServer can log in again after a
        /// reconnect; g_data_out and g_Txterror receive that re-login's outputs.
        /// </summary>
        object g_data_in;
        object g_data_out;
        string g_Txterror;

        /// <summary>
        /// Host and port from the last Set_Appserver call, reused by InicializaServer to build a
        /// new channel.
        /// </summary>
        string g_host;
        string g_port;

        //method to remotize
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // A null result from the service is returned as DBNull.Value, so the COM caller gets a
            // Null variant rather than an empty one; the retry after a communication error follows
            // the same rule.
            object salida;

            try
            {
                if ((salida = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData)) == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return salida;
                }
            }
            catch (System.ServiceModel.FaultException ex)
            {
                // FaultException derives from CommunicationException, so this handler must stay
                // before the next one; otherwise a fault sent by the server would trigger a
                // reconnect and a second apply. The fault message is passed through unchanged.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // On a broken channel the delta is sent again on a fresh, logged-in channel; this
                // second call sits outside the try, so any exception from it leaves the method as
                // thrown.
                InicializaServer();

                if ((salida = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData)) == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return salida;
                }
            }
            catch (TimeoutException ex)
            {
                // A timeout reconnects and logs in again, but the delta is not sent again, because
                // the server may already have applied it. The caller gets the exception type name
                // followed by the idle-session text.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                // Any other error becomes a COMException whose text is the exception type's full
                // name run together with its message, with no separator between them.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        //method to remotize
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command text is sent as an empty string, and a DBNull parameter value as an
            // empty string that is wrapped below into a one-element array.
            if (CommandText == null)
            {
                CommandText = "";
            }

            if (Params is DBNull)
            {
                Params = "";
            }

            object[] inputParamObjArray;

            // The service takes an object array: an array from the caller is passed as it is, and
            // any single value, such as the string "abc", is sent as new object[] { "abc" }.
            if ((Params is object[]) && !(Params is DBNull))
            {
                inputParamObjArray = (object[])Params;
            }
            else
            {
                inputParamObjArray = new object[1];
                inputParamObjArray[0] = Params;
            }

            object salida;
            try
            {
                salida = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref inputParamObjArray, ref OwnerData);
                // On success the caller's Params is reset to an empty string; the array the
                // service returns by reference is not copied back into it.
                Params = "";
                return salida;

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Unlike AS_ApplyUpdates, both a broken channel and a timeout lead to a reconnect,
                // a new login and one repeat of the read.
                InicializaServer();
                salida = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref inputParamObjArray, ref OwnerData);
                Params = "";
                return salida;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                salida = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref inputParamObjArray, ref OwnerData);
                Params = "";
                return salida;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        //method to remotize
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] inputParamObjArray;
            // Data that is not DBNull must be an object array, since it is cast directly outside
            // the try; DBNull is sent as a one-element array holding an empty string.
            if (!(Data is DBNull))
            {
                inputParamObjArray = (object[])Data;
            }
            else
            {
                inputParamObjArray = new object[1];
                inputParamObjArray[0] = "";
            }

            try
            {

                return com.AS_DataRequest(ProviderName, inputParamObjArray);

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Only a communication error is retried, after reconnecting and logging in; a
                // timeout is reported with the idle-session text and no reconnect.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, inputParamObjArray);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        //method to remotize
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                // After a communication error the provider list is requested once more on a new,
                // logged-in channel.
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        //method to remotize
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {

                return com.AS_GetParams(ProviderName, ref OwnerData);

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        //method to remotize
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // OwnerData passes by reference, so whatever the service writes into it goes back
                // to the COM caller.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        //method to remotize
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // Nothing is retried here: a communication error is reported with its own message,
                // and a timeout with the type name followed by the idle-session text.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel from the stored host and port, then repeats the login with the
        /// stored input. A login result of 1 is raised as a COMException carrying the server's
        /// error text, which ends the caller's retry. ProgramLogin returns 0 on communication and
        /// timeout errors, so those outcomes do not stop the retry here.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);

            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }

        //init WCF channel
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;

            // The channel from an earlier call, which may be faulted, is released before it is replaced.
            if (com != null)
                ((System.ServiceModel.IClientChannel)com).Abort();

            // The wrapper is built from the host and port strings, and only its Channel is kept;
            // the wrapper object itself is not stored.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmPgrnoWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Closes the channel gracefully while it is usable; a faulted WCF channel throws on Close,
        /// so it is aborted instead. Dispose does nothing if Set_Appserver never ran.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                    ((System.ServiceModel.IClientChannel)com).Abort();
                else
                    ((System.ServiceModel.IClientChannel)com).Close();
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the cast and the call, so a later reconnect reuses it
                // even when this login fails.
                g_data_in = p_data_in;
                // p_data_in must be an object array; any other non-null value makes the cast
                // throw, and the last handler turns that into a COMException.
                object[] data_in = (object[])p_data_in;
                object[] data_out;

                int resultado = com.ProgramLogin(data_in, out data_out, out p_txtError);
                p_data_out = data_out;

                return resultado;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // A communication error or a timeout is not raised. Instead the method returns 0,
                // sets p_data_out to the boxed integer 0 and puts the exception message in
                // p_txtError. Callers must read p_txtError rather than rely on a COM error.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }


        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arreglo;
            // A DBNull input is sent as a one-element array holding an empty string; any other
            // input must be an object array.
            if (pDataIN is System.DBNull)
            {
                arreglo = new object[1];
                arreglo[0] = "";
            }
            else
            {
                arreglo = (object[])pDataIN;
            }

            try
            {
                object[] pDataOUT_temp;
                int salida = com.Generic(arreglo, out pDataOUT_temp);
                pDataOUT = pDataOUT_temp;
                return salida;

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // No reconnect is tried here; a broken channel is reported to the caller as an
                // expired idle session, the same as a timeout.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + IdleSessionMessage);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // From here on the messages put two spaces between the exception type's full name
                // and the text that follows it.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast sits inside the try, so a non-array argument surfaces as a COMException
                // built from the InvalidCastException's type name and message.
                object[] arreglo = (object[])pArrPrograma;
                object[] pDataOUT_temp;
                com.BuscarPathProgramaArreglo(arreglo, pStParams, pStTipUsua, pStCodUsua, out pDataOUT_temp);
                pDataOUT = pDataOUT_temp;

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] arreglo = (object[])pDataIN;
                // The service's integer result is returned to the COM caller unchanged.
                return com.GenerarRMT(arreglo);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] arreglo = (object[])pDataIN;
                com.AsignaEmpresa(arreglo);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + IdleSessionMessage);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arreglo = (object[])pDataIN;
                object[] data_out;
                int resultado = com.EjecutarSQL(arreglo, out data_out, out pStError);
                pDataOUT = data_out;
                return resultado;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // EjecutarSQL retries after both a broken channel and a timeout: it reconnects,
                // logs in again and runs the same input once more, rebuilding the array from
                // pDataIN. An exception from the retry is not wrapped, since it runs outside the
                // try.
                InicializaServer();
                object[] arreglo = (object[])pDataIN;
                object[] data_out;
                int resultado = com.EjecutarSQL(arreglo, out data_out, out pStError);
                pDataOUT = data_out;
                return resultado;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                object[] arreglo = (object[])pDataIN;
                object[] data_out;
                int resultado = com.EjecutarSQL(arreglo, out data_out, out pStError);
                pDataOUT = data_out;
                return resultado;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
    }
}
