/*
 * Exposes a WCF service to COM clients as a Midas.IAppServer plus the IKNmCaltu operations,
 * forwarding each call to the channel held in com. Set_Appserver must run first to open that
 * channel. ProgramLogin must also have run before any reconnect can work, because InicializaServer
 * replays the endpoint and login data those two calls stored. Each method converts COM variants
 * into the arrays the contract expects and turns WCF exceptions into COMException. Some methods
 * react to a lost connection by reconnecting, logging in again and repeating the call once. The
 * others only report the error.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmCaltuBD.ServiceReference;

namespace KNmCaltuBD
{
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), Guid("A951D2F0-5EE2-4222-AF45-A4C4965969E8"), ProgId("KNmCaltuBD.KNmCaltu")]
    public class KNmCaltu : IKNmCaltu, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs, so any earlier call throws a NullReferenceException,
        /// which the general catch turns into a COMException.
        /// </summary>
        private IKactusService com;
        /// <summary>
        /// Input of the last ProgramLogin call, replayed by InicializaServer. g_data_out and
        /// g_Txterror receive that replay's outputs.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint arguments of the last Set_Appserver call, reused when the channel is rebuilt.
        /// </summary>
        private string g_servidor;
        private string g_servicio;
        /// <summary>
        /// Appended to the exception type name when a call times out or, in several methods, when
        /// the connection is lost.
        /// </summary>
        private string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmCaltu()
        {
        }

        /// <summary>
        /// Applies a delta of changes through the service. On a CommunicationException it
        /// reconnects and sends the update once more. If that retry fails, its exception escapes
        /// unwrapped, because an exception thrown inside a catch block is not handled by the
        /// sibling catch clauses. FaultException is caught before CommunicationException because it
        /// derives from it, so server faults are reported instead of triggering a reconnect.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result;
            try
            {
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                // A timed-out update may already be applied on the server, so it is not resent.
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
            // A null result becomes DBNull.Value, which COM interop marshals as a null variant
            // rather than an empty one.
            return result ?? DBNull.Value;
        }

        /// <summary>
        /// Fetches records through the service. Unlike the other methods, it reconnects and repeats
        /// the call once on a timeout as well as on a lost connection.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command and a DBNull parameter are both replaced with an empty string before
            // anything is sent.
            if (CommandText == null)
                CommandText = "";
            if (Params is DBNull)
                Params = "";

            // A value that is not already an array is wrapped in a one-element array. DBNull
            // becomes {""}, a scalar 7 becomes {7}, and an existing object[] is passed through
            // unchanged.
            object[] parameters = Params as object[] ?? new object[] { Params };

            object result;
            try
            {
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parameters, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parameters, ref OwnerData);
            }
            catch (TimeoutException)
            {
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parameters, ref OwnerData);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
            // Params receives the server's copy of parameters, with any values it writes back.
            Params = parameters;
            return result;
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            // DBNull becomes {""}. Any other value must be an object[]. Because this cast runs
            // before the try block, a wrong type throws InvalidCastException rather than
            // COMException.
            object[] data = Data is DBNull ? new object[] { "" } : (object[])Data;
            try
            {
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, data);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Asks the service for its provider names. A lost connection leads to one reconnect and
        /// retry. A timeout is reported with MensajeInactividad.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Gets a provider's parameters. OwnerData is passed by reference, so values the server
        /// writes come back to the caller. Connection handling matches AS_GetProviderNames.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a row request with the same reconnect-once handling. Row goes to the service as
        /// the variant it arrived as, without conversion.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Runs a provider command. A lost connection here is only reported, with the
        /// CommunicationException message, and nothing is resent. Params is forwarded by reference
        /// as is, without the array wrapping done in AS_GetRecords.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Logs in to the service. It stores p_data_in in g_data_in before the call, so
        /// InicializaServer can repeat this login later even if this attempt fails. Connection
        /// errors and timeouts do not throw. Instead they return 0, set p_data_out to a boxed 0 and
        /// put the exception message in p_txtError.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] dataOut;
                // p_data_in must be an object[]. Another type throws InvalidCastException inside
                // the try block, which the last catch rethrows as a COMException.
                int result = com.ProgramLogin((object[])p_data_in, out dataOut, out p_txtError);
                p_data_out = dataOut;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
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
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Runs the service's generic operation. Lost connections and timeouts are both reported
        /// with MensajeInactividad, and no reconnect is tried.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            // Same conversion as in AS_DataRequest. Because it sits outside the try block, a
            // non-array value throws InvalidCastException unwrapped.
            object[] dataIn = pDataIN is DBNull ? new object[] { "" } : (object[])pDataIN;
            try
            {
                object[] dataOut;
                int result = com.Generic(dataIn, out dataOut);
                pDataOUT = dataOut;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's date and time. Errors are reported without reconnecting. From here
        /// on, messages separate the exception type name from the text with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a program code to the service. Errors are reported without reconnecting.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object[]. The service's output array is handed back through
        /// pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] dataOut;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out dataOut);
                pDataOUT = dataOut;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged. pDataIN must be an object[].
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards pDataIN as an object[]. Nothing is returned.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Runs SQL through the service. A lost connection leads to one reconnect and retry, and
        /// the retry casts pDataIN again. A retry that fails again escapes without conversion to
        /// COMException.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] dataOut;
            int result;
            try
            {
                result = com.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                result = com.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
            }
            catch (TimeoutException ex)
            {
                // A timed-out statement may already have run on the server, so it is not resent.
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
            // Both the first call and the retry assign dataOut and pStError, so both outputs are
            // set here whichever path ran.
            pDataOUT = dataOut;
            return result;
        }

        /// <summary>
        /// Forwards a transaction request. Lost connections and timeouts are reported with
        /// MensajeInactividad, and no reconnect is tried.
        /// </summary>
        public int ManejoDeTransac(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] dataOut;
                int result = com.ManejoDeTransac((object[])pDataIn, out dataOut, out pStError);
                pDataOut = dataOut;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel from the stored endpoint and replays the stored login. The contract
        /// declares SessionMode.Required, so a new channel starts a new server session that needs
        /// its own login. A login returning 1 raises a COMException carrying the server's error
        /// text.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_servicio);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Must be called before any other method. It stores the endpoint so InicializaServer can
        /// rebuild the channel later.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStServicio)
        {
            g_servidor = pStServidor;
            g_servicio = pStServicio;
            // The old channel is aborted before it is replaced, so channels do not accumulate.
            if (com != null)
                ((IClientChannel)com).Abort();
            // Abort and Dispose both cast this channel to IClientChannel, so the wrapper's channel
            // must implement that interface.
            com = new KactusDiscovery.ServiceWrapper<IKactusService>(pStServidor, pStServicio).Channel;
        }

        /// <summary>
        /// Does nothing when no channel was ever opened.
        /// </summary>
        public void Dispose()
        {
            if (com == null)
                return;

            IClientChannel channel = (IClientChannel)com;
            // Close on a faulted WCF channel throws, so a faulted channel is aborted instead. A
            // healthy channel is closed normally.
            if (channel.State == CommunicationState.Faulted)
            {
                channel.Abort();
                return;
            }
            channel.Close();
        }
    }
}
