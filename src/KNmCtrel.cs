/*
 * Exposes a WCF service to COM clients: each public method forwards its arguments over one channel
 * and returns the reply. Along the way it reshapes COM-style object and DBNull arguments into the
 * object arrays the contract expects. Set_Appserver must run first, since it records the endpoint
 * and creates the channel; ProgramLogin then records its payload. Together these let
 * InicializaServer rebuild the channel and log in again after a dropped connection, which some
 * methods do before retrying once. Service faults, connection failures and timeouts all leave as
 * COMException, and Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Configuration;
using KactusDiscovery;
using KNmCtrelBD.ServiceReference;

namespace KNmCtrelBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("66C3B2C3-C0A7-4200-B813-FC1B15721200")]
    [ProgId("KNmCtrelBD.KNmCtrel")]
    public class KNmCtrel : IKNmCtrel, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Service channel. It is null until Set_Appserver runs and is replaced on every reconnect.
        /// A service method called before Set_Appserver gets a NullReferenceException inside its
        /// try, which its general handler wraps in COMException.
        /// </summary>
        private IAppServerService com;
        /// <summary>
        /// Login payload from the most recent ProgramLogin call, kept so InicializaServer can
        /// repeat that login on a new channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the reply of a replayed login; a caller's own login reply goes back through its
        /// out argument instead.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text from a replayed login, used as the COMException message when that login
        /// returns 1.
        /// </summary>
        private string g_Txterror;

        /// <summary>
        /// Endpoint from the last Set_Appserver call, reused by InicializaServer to build a fresh
        /// channel.
        /// </summary>
        private string g_servidor;
        private string g_puerto;

        /// <summary>
        /// Fixed user-facing text about expired inactivity. Several handlers report it after the
        /// exception's type name in place of the exception's own message.
        /// </summary>
        private String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Leaves the channel unset, so Set_Appserver must be called before any service method.
        /// </summary>
        public KNmCtrel() { }

        /// <summary>
        /// Reconnects with the saved endpoint and repeats the saved login. It is only called from
        /// inside catch blocks, so any exception it raises goes straight to the COM caller without
        /// reaching that method's other handlers.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);
            // Replays the login with the payload saved by the last ProgramLogin call. A return of
            // 1 is treated as a failed login and raised as a COM error with the service's text,
            // or with the exception's text after a connection or timeout failure.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                // The caller sees this login error instead of the connection failure that
                // triggered the reconnect.
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }
        #region Miembros de Midas.IAppServer

        /// <summary>
        /// Retries once after a dropped connection. If the retry throws, that exception goes back
        /// to the caller unwrapped, because the handlers do not protect each other. A timeout
        /// reconnects without a retry, as the server may already have applied the delta.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                // A null reply is turned into DBNull.Value, which COM interop returns as a null
                // variant rather than an empty one.
                Object valor = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (valor == null)
                {
                    return DBNull.Value;
                }
                return valor;
            }
            catch (System.ServiceModel.FaultException e)
            {
                // FaultException derives from CommunicationException, so its handler must come
                // first in every method. A fault raised by the service is reported with its own
                // message and never triggers a reconnect.
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                Object valor = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (valor == null)
                {
                    return DBNull.Value;
                }
                return valor;
            }
            catch (System.TimeoutException e)
            {
                InicializaServer();
                // The type name and Message are joined with no separator, for example the full
                // name of TimeoutException followed directly by the text.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// Normalizes Params into an object array before calling the service. It reconnects and
        /// retries once after either a dropped connection or a timeout.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            // DBNull is replaced by an empty string first, so the array test below only has to
            // decide between passing Params through and wrapping it. DBNull ends up as a
            // one-element array holding "". An object[] is sent as is, and any other value,
            // including null, is wrapped the same way, so 7 becomes [7].
            if (Params is DBNull)
            {
                Params = "";
            }
            Object[] Params_array;
            if ((Params is Object[]) & !(Params is DBNull))
            {
                Params_array = (Object[])Params;
            }
            else
            {
                Params_array = new Object[1];
                Params_array[0] = Params;
            }
            try
            {
                Object valor = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params_array, ref OwnerData);
                // The caller's Params always comes back as an empty string; values the service
                // writes into Params_array are not passed on.
                Params = "";
                return valor;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // If InicializaServer or this retry throws, that exception leaves the method as it
                // is, because the sibling handlers below do not see it.
                InicializaServer();
                Object valor = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params_array, ref OwnerData);
                Params = "";
                return valor;
            }
            catch (System.TimeoutException)
            {
                // Unlike AS_ApplyUpdates, a timeout here also reconnects and repeats the read.
                InicializaServer();
                Object valor = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params_array, ref OwnerData);
                Params = "";
                return valor;
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// DBNull Data is sent as a one-element array holding an empty string. Any other value must
        /// already be object[], because the cast runs before the try and an InvalidCastException
        /// would reach the caller unwrapped.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] Data_array;
            if (!(Data is DBNull))
            {
                Data_array = (Object[])Data;
            }
            else
            {
                Data_array = new Object[1];
                Data_array[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, Data_array);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Only a dropped connection triggers a reconnect and one retry; a timeout is
                // reported with the fixed Message text.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, Data_array);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Uses the same pattern as AS_DataRequest: one retry after a reconnect for a dropped
        /// connection, none for a timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {

                return com.AS_GetProviderNames();

            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// OwnerData is forwarded by reference, so whatever the service writes back into it reaches
        /// the caller, also on the retry.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Handled like AS_GetParams; Row is passed through without conversion.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Never reconnects. A dropped connection is reported with the exception's own message and
        /// a timeout with the fixed Message text, so the caller decides whether to repeat the
        /// command.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }
        #endregion

        #region Miembros de IKNmCtrel

        /// <summary>
        /// Saves the endpoint values for later reconnects and replaces the channel. The channel it
        /// replaces is aborted once the new one is built.
        /// </summary>
        public void Set_Appserver(string servidor, string puerto)
        {
            // The endpoint is stored before the channel is built. If construction throws, the old
            // channel stays in use while later reconnects target the new endpoint.
            g_servidor = servidor;
            g_puerto = puerto;
            // Casting a null channel yields null, so the first call has nothing to abort.
            IClientChannel anterior = (IClientChannel)com;
            com = new ServiceWrapper<IAppServerService>(servidor, puerto).Channel;
            if (anterior != null)
            {
                anterior.Abort();
            }
        }

        /// <summary>
        /// Returns the service's result code, or 1 with the exception text in p_txtError after a
        /// dropped connection or timeout. InicializaServer relies on that 1 to detect a failed
        /// replay, and this method itself never reconnects.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so the payload is kept for later replays
                // even when this login fails.
                g_data_in = p_data_in;
                object[] p_data_in_array = (Object[])p_data_in;
                object[] p_data_out_array;
                int valor = com.ProgramLogin(p_data_in_array, out p_data_out_array, out p_txtError);
                p_data_out = p_data_out_array;
                return valor;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // p_data_out holds a boxed 0 rather than an array here, so callers must check the
                // return code before reading it.
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (System.TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as a one-element array holding an empty string. Other input must be
        /// object[], and since that cast happens before the try, a failed cast is not wrapped in
        /// COMException. Connection failures and timeouts are reported without reconnecting.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            Object[] pDataIN_array;
            if (pDataIN is DBNull)
            {
                pDataIN_array = new Object[1];
                pDataIN_array[0] = "";
            }
            else
            {
                pDataIN_array = (Object[])pDataIN;
            }

            try
            {
                object[] pDataOUT_array;
                int valor = com.Generic(pDataIN_array, out pDataOUT_array);
                pDataOUT = pDataOUT_array;
                return valor;

            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// From here to AsignaEmpresa, connection failures and timeouts raise COMException with the
        /// exception type name, two spaces and the fixed Message text, without reconnecting. Other
        /// exceptions are reported the same way but with their own message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();

            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {

                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object[]. The cast is inside the try, so a wrong type comes back
        /// as a COMException naming InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pArrPrograma_array = (Object[])pArrPrograma;
                object[] pDataOUT_array;
                com.BuscarPathProgramaArreglo(pArrPrograma_array, pStParams, pStTipUsua, pStCodUsua, out pDataOUT_array);
                pDataOUT = pDataOUT_array;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result directly; the input is cast and errors are handled
        /// as in BuscarPathProgramaArreglo.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                Object[] pDataIN_array = (Object[])pDataIN;
                return com.GenerarRMT(pDataIN_array);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Same cast and error handling as GenerarRMT, but with no result.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                Object[] pDataIN_array = (Object[])pDataIN;
                com.AsignaEmpresa(pDataIN_array);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// After a dropped connection it reconnects, casts the input again and retries once; a
        /// failure in that reconnect or retry leaves the method unwrapped. After a timeout it
        /// reconnects so the next call gets a fresh channel, but it raises instead of retrying.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                Object[] pDataIN_array = (Object[])pDataIN;
                object[] pDataOUT_array;
                int valor = com.EjecutarSQL(pDataIN_array, out pDataOUT_array, out pStError);
                pDataOUT = pDataOUT_array;
                return valor;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                Object[] pDataIN_array = (Object[])pDataIN;
                object[] pDataOUT_array;
                int valor = com.EjecutarSQL(pDataIN_array, out pDataOUT_array, out pStError);
                pDataOUT = pDataOUT_array;
                return valor;
            }
            catch (System.TimeoutException e)
            {
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        #endregion
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        #region Miembros de IDisposable

        /// <summary>
        /// The contract requires a session, and Close on a faulted channel throws, so a faulted
        /// channel is aborted instead. Any other state is closed normally, and a channel that was
        /// never created is left alone.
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

        #endregion
    }
}
