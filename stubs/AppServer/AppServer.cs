// Stand-in for the app server behind IKactusService, a host program that this machine lacks.
// It serves the library's own contract at net.tcp://ADDRESS/SERVICE, one instance per session,
// over a SQLite database where each table is a provider. Start:
//   mono AppServer.exe ADDRESS SERVICE USER PASSWORD DATABASE
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using KactusDiscovery;
using KNmCaltuBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    /// <summary>
    /// Hosts IKactusService over net.tcp from a SQLite file, with one ServicioKactus and one open
    /// connection per session. Abrir stores the login pair and the database path in statics that
    /// each new session reads, so a later Abrir changes them for the sessions opened after it.
    /// </summary>
    public static class Programa
    {
        public static void Main(string[] args)
        {
            Abrir(args[0], args[1], args[2], args[3], args[4]);
            Console.WriteLine("AppServer escucha en net.tcp://" + args[0] + "/" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the host at net.tcp://direccion/servicio with the binding and known types of
        /// ServiceWrapper; only usuario with clave logs in, and every session opens baseDatos.
        /// </summary>
        public static ServiceHost Abrir(string direccion, string servicio, string usuario, string clave, string baseDatos)
        {
            ServicioKactus.Usuario = usuario;
            ServicioKactus.Clave = clave;
            ServicioKactus.BaseDatos = baseDatos;
            ServiceHost host = new ServiceHost(typeof(ServicioKactus));
            ServiceEndpoint punto = host.AddServiceEndpoint(typeof(IKactusService), Enlace.Crear(), "net.tcp://" + direccion + "/" + servicio);
            Enlace.AsignarTiposConocidos(punto.Contract);
            host.Open();
            return host;
        }
    }

    // Mono sends a fault's own text only with exception details on.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServicioKactus : IKactusService, IDisposable
    {
        internal static string Usuario, Clave, BaseDatos;
        private readonly SqliteConnection conexion;
        /// <summary>
        /// Null until ProgramLogin accepts this session's user.
        /// </summary>
        private string usuario;

        public ServicioKactus()
        {
            conexion = new SqliteConnection("Data Source=" + BaseDatos);
            conexion.Open();
        }

        public void Dispose()
        {
            conexion.Dispose();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN.Length == 2 && Equals(pDataIN[0], Usuario) && Equals(pDataIN[1], Clave))
            {
                usuario = Usuario;
                pDataOUT = new object[] { usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = null;
            pStError = "Usuario o clave no validos";
            return 1;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            return Intentar(() => Filas(Comando((string)pDataIN[0], pDataIN.Skip(1).ToArray()), -1), out pDataOUT, out pStError);
        }

        public int ManejoDeTransac(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            return Intentar(() => Filas(Comando((string)pDataIn[0], null), -1), out pDataOut, out pStError);
        }

        /// <summary>
        /// Unlike DataSnap, whose AS_GetProviderNames gives a variant array of names, this stub
        /// gives one comma-joined string.
        /// </summary>
        public object AS_GetProviderNames()
        {
            // The contract names no known type here, so the names travel as one string.
            return string.Join(",", Consultar(() => Filas(Comando("select name from sqlite_master where type = 'table' order by name", null), -1)).Select(fila => ((object[])fila)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Consultar(() => Columnas(ProviderName));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] valores = Params;
            object[] filas = Consultar(() => Filas(Comando(CommandText == "" ? "select * from " + Identificador(ProviderName) : CommandText, valores), Count));
            RecsOut = filas.Length;
            return filas;
        }

        /// <summary>
        /// Inserts each Delta item as a whole row and ignores MaxErrors. DataSnap providers instead
        /// apply a delta packet of inserts, modifications and deletions, and stop once MaxErrors
        /// errors occur unless MaxErrors is -1.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Ingresado();
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    string marcas = string.Join(", ", fila.Select((valor, i) => "@p" + (i + 1)));
                    Comando("insert into " + Identificador(ProviderName) + " values (" + marcas + ")", fila).ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            object[] valores = Params as object[] ?? new object[] { Params };
            Consultar(() => Comando(CommandText, valores).ExecuteNonQuery());
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Consultar(() =>
            {
                string clave = Identificador((string)Columnas(ProviderName)[0]);
                return Filas(Comando("select * from " + Identificador(ProviderName) + " where " + clave + " = @p1", new[] { Row }), 1).FirstOrDefault();
            });
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Ingresado();
            return Data;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Ingresado();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Ingresado();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Bitacora("ActualizarSalidas", pStCodProg);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Bitacora("AsignaEmpresa", pDataIN[0]);
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Bitacora("GenerarRMT", string.Join(";", pDataIN));
            return pDataIN.Length;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Ingresado();
            pDataOUT = pArrPrograma.Select(programa => (object)("programas/" + programa + ".exe " + pStParams)).ToArray();
        }

        private void Ingresado()
        {
            if (usuario == null)
                throw new FaultException("Sesion sin ingreso: llame primero a ProgramLogin");
        }

        /// <summary>
        /// Runs an AS_ operation; a database error becomes a fault with the database's message.
        /// </summary>
        private T Consultar<T>(Func<T> operacion)
        {
            Ingresado();
            try
            {
                return operacion();
            }
            catch (SqliteException ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Runs a statement for EjecutarSQL or ManejoDeTransac: 0 with its rows, or 1 with the
        /// database's message.
        /// </summary>
        private int Intentar(Func<object[]> operacion, out object[] filas, out string error)
        {
            Ingresado();
            try
            {
                filas = operacion();
                error = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                filas = null;
                error = ex.Message;
                return 1;
            }
        }

        private void Bitacora(string operacion, object valor)
        {
            Consultar(() =>
            {
                Comando("create table if not exists bitacora (operacion text, valor text, usuario text)", null).ExecuteNonQuery();
                return Comando("insert into bitacora values (@p1, @p2, @p3)", new[] { operacion, valor, usuario }).ExecuteNonQuery();
            });
        }

        /// <summary>
        /// A command on this session's connection with valores bound as @p1, @p2…; the lone ""
        /// that the library sends for DBNull binds nothing.
        /// </summary>
        private SqliteCommand Comando(string sql, object[] valores)
        {
            SqliteCommand comando = new SqliteCommand(sql, conexion);
            if (valores != null && !(valores.Length == 1 && Equals(valores[0], "")))
                for (int i = 0; i < valores.Length; i++)
                    comando.Parameters.AddWithValue("@p" + (i + 1), valores[i]);
            return comando;
        }

        /// <summary>
        /// The rows read, at most maximo of them unless maximo is -1, each an object[] with
        /// DBNull sent as null.
        /// </summary>
        private static object[] Filas(SqliteCommand comando, int maximo)
        {
            List<object> filas = new List<object>();
            using (SqliteDataReader lector = comando.ExecuteReader())
                while ((maximo < 0 || filas.Count < maximo) && lector.Read())
                {
                    object[] fila = new object[lector.FieldCount];
                    lector.GetValues(fila);
                    filas.Add(fila.Select(valor => valor is DBNull ? null : valor).ToArray());
                }
            return filas.ToArray();
        }

        private object[] Columnas(string proveedor)
        {
            using (SqliteDataReader lector = Comando("select * from " + Identificador(proveedor) + " limit 0", null).ExecuteReader())
                return Enumerable.Range(0, lector.FieldCount).Select(i => (object)lector.GetName(i)).ToArray();
        }

        private static string Identificador(string nombre)
        {
            return "\"" + nombre.Replace("\"", "\"\"") + "\"";
        }
    }
}
