/*
 * Exposes a COM-callable object that forwards each call to a session-based WCF service. It holds
 * one channel proxy, `com`, and wraps every call so that WCF failures reach the COM caller as
 * COMException. Set_Appserver must be called first to create the channel, and ProgramLogin next,
 * because ProgramLogin saves its input for later reuse. When certain calls hit a
 * CommunicationException or TimeoutException, InicializaServer rebuilds the channel from the saved
 * host and port, replays that saved login, and the call is tried once more. Other calls make no
 * retry and report the inactivity message instead. Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmVdeneBD.ServiceReference;
using KactusDiscovery;

namespace KNmVdeneBD
{
    #region GUID Interfaces

    /// <summary>
    /// This GUID is the COM interface identity that clients bind to, so changing it breaks clients
    /// built against the current value.
    /// </summary>
    [Guid("0FFA2F62-7933-4401-84E3-FE7737C3372B")]
    [ComVisible(true)]
    public interface IKNmVdene
    {
        /// <summary>
        /// Must be called before any other member; until then `com` is null and every call fails.
        /// </summary>
        void Set_Appserver(string host, string port);

        #region Login / Permisos / Actualizacion Salidas / Generacion de RMT
        #region Login
        /// <summary>
        /// Returns the server's result code. If the server is unreachable or times out, it returns
        /// 0 with the exception message in p_txtError instead of throwing.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError); 
        #endregion
        #endregion

        #region Metodo Generico
        /// <summary>
        /// A DBNull input is replaced by a one-element array holding an empty string before it is
        /// sent.
        /// </summary>
        int Generic(object pDataIN, out object pDataOUT);
        #endregion

        #region Buscar Fecha
        DateTime BuscarFechaServidor();
        #endregion

        #region Validar Usuario
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        #endregion

        #region AsignaEmpresa
        void AsignaEmpresa(object pDataIN);
        #endregion

        #region EjecutarSQL

        /// <summary>
        /// The only member outside the AS_ group that reconnects and retries on communication or
        /// timeout failures.
        /// </summary>
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        #endregion
    }
    #endregion

    #region GUID Clase Implementadora
    // AutoDual exposes a class interface whose layout follows member order, so reordering or
    // inserting public members changes what early-bound COM clients see. The ProgId is the name
    // used for late-bound creation.
    [Guid("7A260C86-09CF-40FD-98B0-9DF01A3917E1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmVdeneBD.KNmVdene")]
    #endregion
    public class KNmVdene : IKNmVdene, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// The WCF proxy for every call. It is null until Set_Appserver runs and is replaced on
        /// each reconnect. The code casts it to IClientChannel, so whatever the wrapper's Channel
        /// returns must implement that interface.
        /// </summary>
        private IKNmVdeneWCF com;

        #region Funciones Generadas Automaticamente
        #region AS_ApplyUpdates

        /// <summary>
        /// Reconnects and retries once on either a communication or a timeout failure. The retry
        /// sits inside the catch block, not inside a try. So a second failure, or a COMException
        /// from InicializaServer, reaches the caller unwrapped.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object res;
            try
            {
                res = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (res == null)
                {
                    // A null result is turned into DBNull.Value so that COM interop hands the
                    // caller a Null variant rather than an Empty one.
                    return DBNull.Value;
                }
                return res;
            }
            catch (FaultException fex)
            {
                // A FaultException carries the service's own error text, so only its message is
                // passed on, with no type name.
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                res = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (res == null)
                {
                    return DBNull.Value;
                }
                return res;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                res = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (res == null)
                {
                    return DBNull.Value;
                }
                return res;
            }
            catch (Exception ex)
            {
                // The type name is joined to the message with no separator, for example
                // "System.NullReferenceException" followed directly by its text. This is also what
                // a caller sees when Set_Appserver was never called.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion
        #region AS_GetRecords

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // DBNull is first turned into "". The next test then wraps it as a one-element array
            // [""], because the contract needs an object[].
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] arrParams;
            // An incoming object[] is sent as it is. Any other value, including null, is wrapped:
            // null becomes [null] and a string "x" becomes ["x"].
            if (Params is object[] && !(Params is DBNull))
            {
                arrParams = (object[])Params;
            }
            else
            {
                arrParams = new object[1];
                arrParams[0] = Params;
            }
            object res;
            try
            {
                res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                // The caller's Params is reset to "" after the call, so whatever the service
                // returns in arrParams is never handed back through the ref argument.
                Params = "";
                return res;
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return res;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return res;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion
        #region AS_DataRequest

        /// <summary>
        /// The cast runs before the try. A non-array, non-DBNull Data therefore throws
        /// InvalidCastException without being wrapped. A null Data passes the cast and is sent as
        /// null.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] datain;
            if (!(Data is DBNull))
            {
                datain = (object[])Data;
            }
            else
            {
                datain = new object[1];
                datain[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, datain);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                // Only communication failures are retried. A timeout is reported to the caller as
                // its type name followed by InactivityMessage.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, datain);
            }
            catch (TimeoutException tex)
            {
                throw new COMException(tex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion
        #region AS_GetProviderNames

        /// <summary>
        /// Same pattern as AS_DataRequest: it retries only after a communication failure and turns
        /// a timeout into the inactivity message.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException tex)
            {
                throw new COMException(tex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion
        #region AS_GetParams

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException tex)
            {
                throw new COMException(tex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion
        #region AS_RowRequest

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException tex)
            {
                throw new COMException(tex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion
        #region AS_Execute

        /// <summary>
        /// Unlike the other AS_ members, this one never reconnects. A communication failure becomes
        /// a COMException with only its message. Params and OwnerData are forwarded as plain
        /// objects, with no DBNull or array conversion.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException cex)
            {
                throw new COMException(cex.Message);
            }
            catch (TimeoutException tex)
            {
                throw new COMException(tex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        } 
        #endregion
        #endregion

        #region Login / Permisos / Actualizacion Salidas /Generacion de RMT
        #region Login

        /// <summary>
        /// This is the login that InicializaServer replays, so its input is kept for later use.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                object[] pDataIN;
                // The input is stored before the cast. A bad value is still remembered and
                // replayed on the next reconnect.
                g_data_in = p_data_in;
                pDataIN = (object[])p_data_in;
                object[] pDataOUT;
                // The service returns an object[] that is handed back to COM as a single object.
                int res = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return res;
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException cex)
            {
                // On failure the out value is the boxed integer 0, not an array, and the return
                // code is 0 as well.
                p_data_out = 0;
                p_txtError = cex.Message;
                return 0;
            }
            catch (TimeoutException tex)
            {
                p_data_out = 0;
                p_txtError = tex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                // Unlike most other handlers, this one passes only the message, without the
                // exception type name.
                throw new COMException(ex.Message);
            }
        }
        #endregion
        #endregion

        #region Metodo Generico

        /// <summary>
        /// The cast of a non-DBNull input runs outside the try, so a wrong type throws
        /// InvalidCastException unwrapped.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrIn;
            if (pDataIN is DBNull)
            {
                arrIn = new object[1];
                arrIn[0] = "";
            }
            else
            {
                arrIn = (object[])pDataIN;
            }

            try
            {
                object[] dataOUT;
                int res = com.Generic(arrIn, out dataOUT);
                pDataOUT = dataOUT;
                return res;
            }
            catch (FaultException fex)
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException cex)
            {
                // Both communication and timeout failures are reported as the type name followed
                // by InactivityMessage. No reconnect is attempted.
                throw new COMException(cex.GetType().FullName + InactivityMessage);
            }
            catch (TimeoutException tex)
            {
                throw new COMException(tex.GetType().FullName + InactivityMessage);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion

        #region BuscarFecha
        /// <summary>
        /// From here on, the handlers put two spaces between the exception type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException fex)                  //Errores controlados
            {
                throw new COMException(fex.Message);       
            }
            catch (CommunicationException cex)          //Error por comunicacion
            {
                throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException tex)                //Error por time out en la comunicacion
            {
                throw new COMException(tex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)                        //Error inesperado
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #endregion

        #region Validar Usuario
        /// <summary>
        /// Sends the string argument unchanged. It does not reconnect, and reports communication or
        /// timeout failures with the inactivity message.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fex)                  //Errores controlados
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException cex)          //Error por comunicacion
            {
                throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException tex)                //Error por time out en la comunicacion
            {
                throw new COMException(tex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)                        //Error inesperado
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // This cast is inside the try, so a non-array argument becomes a COMException that
                // begins with "System.InvalidCastException".
                object[] pathPrograma = (object[])pArrPrograma;
                object[] dataSalida;

                com.BuscarPathProgramaArreglo(pathPrograma, pStParams, pStTipUsua, pStCodUsua, out dataSalida);
                pDataOUT = dataSalida;
            }
            catch (FaultException fex)                  //Errores controlados
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException cex)          //Error por comunicacion
            {
                throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException tex)                //Error por time out en la comunicacion
            {
                throw new COMException(tex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)                        //Error inesperado
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer unchanged. The cast of the input to object[] happens
        /// inside the try.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] dataIN = (object[])pDataIN;
                return com.GenerarRMT(dataIN);
            }
            catch (FaultException fex)                  //Errores controlados
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException cex)          //Error por comunicacion
            {
                throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException tex)                //Error por time out en la comunicacion
            {
                throw new COMException(tex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)                        //Error inesperado
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #endregion

        #region AsignaEmpresa
        /// <summary>
        /// Follows the same no-retry pattern as GenerarRMT.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] dataIN = (object[])pDataIN;
                com.AsignaEmpresa(dataIN);
            }
            catch (FaultException fex)                  //Errores controlados
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException cex)          //Error por comunicacion
            {
                throw new COMException(cex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (TimeoutException tex)                //Error por time out en la comunicacion
            {
                throw new COMException(tex.GetType().FullName + "  " + InactivityMessage);
            }
            catch (Exception ex)                        //Error inesperado
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #endregion

        #region EjecutarSQL
        /// <summary>
        /// Communication and timeout failures trigger InicializaServer and one repeat of the whole
        /// call. Other errors are wrapped with the type name.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] dataIN = (object[])pDataIN;
                object[] dataOUT;
                int res = com.EjecutarSQL(dataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                return res;
            }
            catch (FaultException fex)                  //Errores controlados
            {
                throw new COMException(fex.Message);
            }
            catch (CommunicationException)              //Error por comunicacion
            {
                // The array is cast again here because the variables declared in the try block are
                // not in scope inside the catch.
                InicializaServer();
                object[] dataIN = (object[])pDataIN;
                object[] dataOUT;
                int res2 = com.EjecutarSQL(dataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                return res2;
            }
            catch (TimeoutException)                    //Error por time out en la comunicacion
            {
                InicializaServer();
                object[] dataIN = (object[])pDataIN;
                object[] dataOUT;
                int res2 = com.EjecutarSQL(dataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                return res2;
            }
            catch (Exception ex)                        //Error inesperado
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        } 
        #endregion

        /// <summary>
        /// The text shown to COM callers after a communication failure or a timeout. In Spanish, it
        /// tells the user that the inactivity time was exceeded and asks them to log in again.
        /// </summary>
        private string InactivityMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// COM activation through the ProgId needs a public parameterless constructor. No channel
        /// exists until Set_Appserver is called.
        /// </summary>
        public KNmVdene() { }

        #region Import
        /// <summary>
        /// Used by the retry paths. The service contract needs a session, so a new channel has no
        /// login state of its own. The saved login therefore has to be replayed before the failed
        /// call is repeated.
        /// </summary>
        private void InicializaServer()
        {
            // Set_Appserver aborts the old channel and overwrites the saved host and port with the
            // same values.
            Set_Appserver(g_host, g_port);
            // Replays the last ProgramLogin input, which is null if ProgramLogin was never called.
            // This goes through the public ProgramLogin, so it also stores g_data_in again.
            int res = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            // Only a result of 1 counts as a failed login here. If the replayed login itself hits
            // a communication failure, ProgramLogin returns 0, nothing is thrown, and the caller
            // still makes its retry.
            if (res == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Saves the host and port so InicializaServer can rebuild the channel later. The previous
        /// channel, if any, is aborted before it is replaced.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            // The host and port are saved before the new channel is built, so a later reconnect
            // uses these values even if building the channel throws.
            g_host = host;
            g_port = port;
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // The proxy comes from the Channel property of a new ServiceWrapper for this contract.
            com = new KactusDiscovery.ServiceWrapper<IKNmVdeneWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The last login input, kept only so that InicializaServer can log in again on a new
        /// channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the replayed login's outputs. Only g_Txterror is read, as the message when the
        /// relogin returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Saved by Set_Appserver and read back only by InicializaServer.
        /// </summary>
        private string g_host;
        private string g_port;

        /// <summary>
        /// Calling Close on a faulted WCF channel throws, so a faulted channel is aborted instead,
        /// and so is one whose Close fails because the server already dropped the session.
        /// If the object was never connected, nothing is released.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    try
                    {
                        ((IClientChannel)com).Close();
                    }
                    catch (CommunicationException)
                    {
                        ((IClientChannel)com).Abort();
                    }
                }
            }
        }
        #endregion
    }
}
