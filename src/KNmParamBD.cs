/*
 * Exposes a COM-visible object that forwards Midas IAppServer calls and a set of custom operations
 * to a WCF service, over a channel built by ServiceWrapper. A caller first calls Set_Appserver
 * with server and port, then ProgramLogin. Both save their inputs in fields, so InicializaServer
 * can build a new channel and repeat the login after a failure; the contract requires a session,
 * so each new channel starts a new one. Each method turns COM variants into the contract's
 * object[] parameters and maps WCF errors to COMException. Some methods reconnect and retry once;
 * the others only rethrow.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;

namespace KNmParamBD
{
    /// <summary>
    /// The Guid and ProgId are what COM clients use to create this class. AutoDual publishes every
    /// public method, including the AS_ members, as a class interface whose layout follows member
    /// order. Reordering or adding public members therefore changes that layout for early-bound
    /// clients.
    /// </summary>
    [Guid("FE53C64A-AD18-464C-8B1F-8B9C67D3D051")]
    [ProgId("KNmParamBD.KNmParam")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class KNmParam : IKNmParam, Midas.IAppServer, IDisposable
    {    
        /// <summary>
        /// Channel that carries every call, null until Set_Appserver runs, and replaced by
        /// InicializaServer. Before Set_Appserver, a call inside a try hits a
        /// NullReferenceException, which the general catch turns into a COMException.
        /// </summary>
        private ServiceReference.IKNmParamWCF com;
        /// <summary>
        /// Text appended after the exception type name for timeouts and some communication errors.
        /// The AS_ methods and Generic append it directly; the later methods put two spaces in
        /// front of it.
        /// </summary>
        String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        #region IAppServer
        /// <summary>
        /// Sends the delta once. On a communication error it reconnects and sends it once more; on
        /// a timeout it reconnects but does not resend.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object Res;

            try
            {
                Res = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result from the service becomes DBNull.Value, presumably so the COM
                // caller gets an empty variant instead of nothing; the retry path below does the
                // same.
                if (Res == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return Res;
                }
            }
            catch (FaultException Ex)
            {                
                // FaultException derives from CommunicationException, so this catch must stay
                // before the next one. Otherwise service faults would trigger a reconnect and a
                // resend. The fault message passes on without the type name.
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                // The retry runs inside the catch, so an exception from InicializaServer or the
                // second call is not caught by the sibling clauses. It reaches the caller as the
                // raw exception, not as a COMException.
                InicializaServer();
                Res = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (Res == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return Res;
                }
            }
            catch (TimeoutException TEx)
            {
                // The server may have applied the delta before the timeout, so it is not sent
                // again; the channel is rebuilt for the next call.
                InicializaServer();
                throw (new COMException(TEx.GetType().FullName + Message));
            }
            catch (Exception Ex)
            {
                // Any other error becomes a COMException whose text is the type name followed
                // directly by the message, with no separator.
                throw new COMException(Ex.GetType().FullName + Ex.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM inputs before the call: a null CommandText is sent as an empty
        /// string, and Params becomes the object[] the contract needs.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object Res;

            if (CommandText == null)
            {
                CommandText = "";
            }

            // DBNull is first replaced by an empty string, so below it ends up as the one-element
            // array {""}.
            if (Params is DBNull)
            {
                Params = "";
            }

            Object[] ioParamsArray;

            // An array is passed through as is; any other value is wrapped. For example, Params =
            // 5 is sent as {5}, while an object[] of two items is sent with both items.
            if (Params is Object[] && !(Params is DBNull))
            {
                ioParamsArray = (Object[])Params;
            }
            else
            {
                ioParamsArray = new Object[1];
                ioParamsArray[0] = Params;
            }

            try
            {
                Res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ioParamsArray, ref OwnerData);
                // Params is reset to an empty string after every call, on the first try and on a
                // retry alike, so the caller never gets back an array the service may have changed
                // through ioParamsArray.
                Params = "";

                return Res;
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                // Both a communication error and, unlike AS_ApplyUpdates, a timeout reconnect and
                // send the same request once more. A failure of that second call is not wrapped in
                // a COMException.
                InicializaServer();
                Res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ioParamsArray, ref OwnerData);
                Params = "";

                return Res;
            }
            catch (TimeoutException TEx)
            {
                InicializaServer();
                Res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref ioParamsArray, ref OwnerData);
                Params = "";

                return Res;
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + Ex.Message));
            }
        }

        /// <summary>
        /// DBNull is sent as {""}; any other value must already be an object[]. The cast sits
        /// outside the try, so a wrong type leaves as an InvalidCastException rather than a
        /// COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] ioDataArray;
            if (!(Data is DBNull))
            {
                ioDataArray = (Object[])Data;
            }
            else
            {
                ioDataArray = new Object[1];
                ioDataArray[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, ioDataArray);
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                // Reconnects and repeats the request once. A timeout here only throws and leaves
                // the channel as it is.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, ioDataArray);
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + Message));
            }
            catch (Exception Ex)
            {                
                throw (new COMException(Ex.GetType().FullName + Ex.Message));
            }
        }

        /// <summary>
        /// Same mapping as AS_DataRequest: one reconnect and retry on a communication error, and a
        /// COMException with the inactivity text on a timeout. AS_GetParams and AS_RowRequest below
        /// follow the same pattern.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + Ex.Message));
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + Ex.Message));
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + Ex.Message));
            }
        }

        /// <summary>
        /// Unlike the other AS_ methods, a communication error here neither rebuilds the channel
        /// nor retries. Its message alone becomes the COMException text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                throw (new COMException(CEx.Message));
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + Ex.Message));
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the channel from the endpoint values saved by the last Set_Appserver and
        /// repeats the last ProgramLogin with its saved input. It relies on both having been called
        /// first; before that g_servidor, g_puerto and g_data_in are null.
        /// </summary>
        private void InicializaServer()
        {
            // Set_Appserver aborts the current channel before building the new one, so the login
            // below runs on a new session.
            Set_Appserver(g_servidor, g_puerto);
            // A result of 1 from the login is taken as a failure and surfaces its error text as a
            // COMException. ProgramLogin turns communication and timeout errors into a 0 result,
            // so a reconnect that still cannot reach the server does not throw here; the retried
            // call that follows, if any, then meets the error again.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw (new COMException(g_Txterror));
            }
        }

        #region variables_internas
        /// <summary>
        /// Kept for reconnects: g_data_in holds the last login input, g_servidor and g_puerto the
        /// last endpoint. g_data_out and g_Txterror receive the results of a repeated login.
        /// </summary>
        Object g_data_in;
        Object g_data_out;
        String g_Txterror;
        String g_servidor;
        String g_puerto;
        #endregion

        /// <summary>
        /// Creates no channel; Set_Appserver must run before any operation.
        /// </summary>
        public KNmParam()
        {                      
        }

        public void Set_Appserver(String pStServidor, String pStPuerto)
        {
            g_servidor = pStServidor;
            g_puerto = pStPuerto;
            // Each call builds a new channel and aborts the old one, which may be faulted; the
            // endpoint values are kept for later reconnects.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            com = (new ServiceWrapper<ServiceReference.IKNmParamWCF>(pStServidor, pStPuerto)).Channel;
        }

        /// <summary>
        /// Logs in over the current channel and returns the service result with its output array
        /// and error text. A communication error or timeout does not throw: it returns 0, puts the
        /// error text in p_txtError and sets p_data_out to the boxed integer 0 rather than an
        /// array.
        /// </summary>
        public int ProgramLogin(Object p_data_in, out Object p_data_out, out String p_txtError)
        {

            try
            {
                // Saved before the cast, so even an input that fails the cast becomes the one
                // InicializaServer replays.
                g_data_in = p_data_in;
                Object[] ioMatrizEntrada = (Object[])p_data_in;

                Object[] ioMatrizSalida;

                Int32 iRes;

                iRes = com.ProgramLogin(ioMatrizEntrada, out ioMatrizSalida, out p_txtError);

                p_data_out = ioMatrizSalida;

                return iRes;
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                p_data_out = 0;
                p_txtError = CEx.Message;
                return 0;
            }
            catch (TimeoutException TEx)
            {
                p_data_out = 0;
                p_txtError = TEx.Message;
                return 0;
            }
            catch (Exception Ex)
            {          
                // Service faults and any other error, including a non-array input, still leave as
                // a COMException built from the message only.
                throw (new COMException(Ex.Message));
            }
        }

        /// <summary>
        /// DBNull is sent as {""}; other values must be an object[], and the cast sits before the
        /// try, so a wrong type leaves as an InvalidCastException. There is no reconnect here:
        /// communication errors and timeouts both become COMExceptions with the inactivity text.
        /// </summary>
        public int Generic(Object pDataIN, out Object pDataOUT)
        {
            Object[] ioDataINArray;

            if (pDataIN is DBNull)
            {
                ioDataINArray = new Object[1];
                ioDataINArray[0] = "";
            }
            else
            {
                ioDataINArray = (Object[])pDataIN;
            }

            try
            {
                Object[] ioDataOUTArray;

                Int32 iRes;

                iRes = com.Generic(ioDataINArray, out ioDataOUTArray);

                pDataOUT = ioDataOUTArray;

                return iRes;
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                throw (new COMException(CEx.GetType().FullName + Message));
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + Ex.Message));
            }
        }

        /// <summary>
        /// From here through AsignaEmpresa no method reconnects. Communication errors and timeouts
        /// become COMExceptions of type name, two spaces and the inactivity text; other errors use
        /// type name, two spaces and their own message.
        /// </summary>
        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                throw (new COMException(CEx.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + "  " + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + "  " + Ex.Message));
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                throw (new COMException(CEx.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + "  " + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + "  " + Ex.Message));
            }
        }

        public void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            Object[] ioDataINArray;
            Object[] ioDataOUTArray;

            try
            {
                // The cast is inside the try and DBNull is not converted, so a non-array input,
                // DBNull included, surfaces as a COMException from the general catch. GenerarRMT
                // and AsignaEmpresa behave the same way.
                ioDataINArray = (Object[])pArrPrograma;

                com.BuscarPathProgramaArreglo(ioDataINArray, pStParams, pStTipUsua, pStCodUsua, out ioDataOUTArray);

                pDataOUT = ioDataOUTArray;
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                throw (new COMException(CEx.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + "  " + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + "  " + Ex.Message));
            }
        }

        public int GenerarRMT(Object pDataIN)
        {
            try
            {
                Object[] ioDataINArray;
                ioDataINArray = (Object[])pDataIN;

                return com.GenerarRMT(ioDataINArray);
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                throw (new COMException(CEx.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + "  " + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + "  " + Ex.Message));
            }
        }

        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                Object[] ioDataINArray;
                ioDataINArray = (Object[])pDataIN;
                com.AsignaEmpresa(ioDataINArray);
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                throw (new COMException(CEx.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException TEx)
            {
                throw (new COMException(TEx.GetType().FullName + "  " + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + "  " + Ex.Message));
            }
        }

        /// <summary>
        /// Returns the service result together with its output array and error text. A
        /// communication error reconnects, which logs in again, then runs the request once more;
        /// the service result returns unchanged.
        /// </summary>
        public int EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError)
        {
            try
            {
                Object[] ioDataINArray;
                Object[] ioDataOUTArray;

                Int32 iRes;

                ioDataINArray = (Object[])pDataIN;

                iRes = com.EjecutarSQL(ioDataINArray, out ioDataOUTArray, out pStError);

                pDataOUT = ioDataOUTArray;

                return iRes;
            }
            catch (FaultException Ex)
            {
                throw (new COMException(Ex.Message));
            }
            catch (CommunicationException CEx)
            {
                Object[] ioDataINArray2;
                Object[] ioDataOUTArray2;
                Int32 iRes2;

                InicializaServer();

                // The input is cast again because the array variable from the first attempt is
                // scoped to the try block. A cast failure here is not wrapped.
                ioDataINArray2 = (Object[])pDataIN;

                iRes2 = com.EjecutarSQL(ioDataINArray2, out ioDataOUTArray2, out pStError);

                pDataOUT = ioDataOUTArray2;

                return iRes2;
            }
            catch (TimeoutException TEx)
            {
                // The server may still complete the statement, so it is not executed again; the
                // channel is rebuilt for the next call.
                InicializaServer();
                throw (new COMException(TEx.GetType().FullName + "  " + Message));
            }
            catch (Exception Ex)
            {
                throw (new COMException(Ex.GetType().FullName + "  " + Ex.Message));
            }
        }

        private void OnChannelFaulted(Object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Close on a faulted channel throws, so a faulted channel is aborted instead. com stays
        /// set afterwards, and nothing happens if Set_Appserver never ran.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
    }   

    /// <summary>
    /// COM interface with the nine custom operations. The AS_ methods are not part of it and reach
    /// COM callers through the class's AutoDual interface. Its Guid fixes the interface identity
    /// for registered clients.
    /// </summary>
    [Guid("92D3759A-C0F1-4212-8D00-88EAEF6BA6CD")]
    [ComVisible(true)]
    public interface IKNmParam
    {
        void Set_Appserver(String pStServidor, String pStPuerto);
        /// <summary>
        /// A 0 result can mean a communication error or timeout, since the class returns 0 in those
        /// cases. InicializaServer treats only 1 as a failed login.
        /// </summary>
        int ProgramLogin(Object p_data_in, out Object p_data_out, out String p_txtError);
        int Generic(Object pDataIN, out Object pDataOUT);
        System.DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        /// <summary>
        /// The int result is the service's own value, returned as is; failures throw COMException
        /// rather than changing it.
        /// </summary>
        int EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError);
    }
}
