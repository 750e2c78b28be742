using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using KNmCaltuBD;
using Xunit;

/// <summary>
/// The stand-in app server, hosted in-process on a loopback port and a database file of its own.
/// </summary>
public class Servidor : IDisposable
{
    public const string Direccion = "127.0.0.1:18523", Servicio = "Pruebas";
    /// <summary>
    /// GetTempFileName creates an empty file, which SQLite opens as an empty database.
    /// </summary>
    public readonly string BaseDatos = Path.GetTempFileName();
    public ServiceHost Host;

    public Servidor()
    {
        // This pair is the one Conectado logs in with.
        Reabrir("secreto");
    }

    /// <summary>
    /// Closes the host, which drops every session, and opens it again on the same address.
    /// </summary>
    public void Reabrir(string clave)
    {
        // The old host is closed first because the new one listens on the same address and port.
        if (Host != null)
            Host.Close();
        Host = AppServer.Programa.Abrir(Direccion, Servicio, "ana", clave, BaseDatos);
    }

    public void Dispose()
    {
        Host.Close();
        File.Delete(BaseDatos);
    }
}

public class KNmCaltuPruebas : IClassFixture<Servidor>
{
    private const string Rechazo = "Usuario o clave no validos";
    private readonly Servidor servidor;
    private object datos, dueno;
    private string error;
    private int cuantos;

    public KNmCaltuPruebas(Servidor servidor)
    {
        this.servidor = servidor;
    }

    private static KNmCaltu Conectado()
    {
        KNmCaltu k = new KNmCaltu();
        k.Set_Appserver(Servidor.Direccion, Servidor.Servicio);
        object salida;
        string texto;
        // The login must return 0, so a rejected login fails the test here rather than at a later
        // call.
        Assert.Equal(0, k.ProgramLogin(new object[] { "ana", "secreto" }, out salida, out texto));
        return k;
    }

    private static object[] Sql(KNmCaltu k, params object[] datos)
    {
        object filas;
        string texto;
        // The server's error text is the assertion message, so a failing statement shows SQLite's
        // own message.
        Assert.True(k.EjecutarSQL(datos, out filas, out texto) == 0, texto);
        return (object[])filas;
    }

    /// <summary>
    /// A provider with the rows (1, Ana), (2, Luis) and (3, Marta).
    /// </summary>
    private static void Tabla(KNmCaltu k, string nombre)
    {
        // The table is created and its rows inserted in a single EjecutarSQL call.
        Sql(k, "create table " + nombre + " (id integer primary key, nombre text); insert into " + nombre + " values (1, 'Ana'), (2, 'Luis'), (3, 'Marta')");
    }

    [Fact]
    public void Set_Appserver_llega_al_servidor_y_sus_fallas_son_COMException()
    {
        using (KNmCaltu k = new KNmCaltu())
        {
            // With no server set, the call fails on the client. After Set_Appserver, the fault
            // text from the server shows that the call reached it without a login.
            Assert.Throws<COMException>(() => k.Generic(new object[] { "x" }, out datos));
            k.Set_Appserver(Servidor.Direccion, Servidor.Servicio);
            COMException ex = Assert.Throws<COMException>(() => k.Generic(new object[] { "x" }, out datos));
            Assert.Equal("Sesion sin ingreso: llame primero a ProgramLogin", ex.Message);
        }
    }

    [Fact]
    public void ProgramLogin_acepta_el_par_y_rechaza_otro_tambien_al_reconectar()
    {
        using (KNmCaltu k = new KNmCaltu())
        {
            k.Set_Appserver(Servidor.Direccion, Servidor.Servicio);
            Assert.Equal(1, k.ProgramLogin(new object[] { "ana", "otra" }, out datos, out error));
            Assert.Equal(Rechazo, error);
            Assert.Equal(0, k.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
            Assert.Equal(new object[] { "ana" }, datos);
            // This drops the session. The call below reconnects and logs in again with the pair
            // the client was given, which the new password refuses, and the refusal text arrives
            // as the COMException message.
            servidor.Reabrir("cambiada");
            try
            {
                // A non-empty CommandText is run as given, so the provider name "x" needs no
                // table.
                Assert.Equal(Rechazo, Assert.Throws<COMException>(() => k.AS_GetRecords("x", -1, out cuantos, 0, "select 1", ref datos, ref dueno)).Message);
            }
            finally
            {
                // Later tests log in with "secreto", so the password is restored even when the
                // assertion fails.
                servidor.Reabrir("secreto");
            }
        }
    }

    [Fact]
    public void AS_GetProviderNames_lista_las_tablas()
    {
        using (KNmCaltu k = Conectado())
        {
            Tabla(k, "nombres_a");
            Tabla(k, "nombres_b");
            // The server joins the table names with commas.
            string[] nombres = ((string)k.AS_GetProviderNames()).Split(',');
            Assert.Contains("nombres_a", nombres);
            Assert.Contains("nombres_b", nombres);
        }
    }

    [Fact]
    public void AS_GetRecords_lee_filas_y_devuelve_Params_del_servidor()
    {
        using (KNmCaltu k = Conectado())
        {
            Tabla(k, "registros");
            // A DBNull Params reaches the server as {""}, which binds no parameters, and that same
            // {""} is written back into parametros.
            object parametros = DBNull.Value;
            object[] filas = (object[])k.AS_GetRecords("registros", -1, out cuantos, 0, null, ref parametros, ref dueno);
            Assert.Equal(3, cuantos);
            // SQLite integers come back as long, hence 2L.
            Assert.Equal(new object[] { 2L, "Luis" }, filas[1]);
            Assert.Equal(new object[] { "" }, parametros);
            parametros = new object[] { 1 };
            // Two rows match (Luis and Marta), but Count 1 stops the reader after the first, and
            // cuantos reports 1.
            filas = (object[])k.AS_GetRecords("registros", 1, out cuantos, 0, "select nombre from registros where id > @p1", ref parametros, ref dueno);
            Assert.Equal(new object[] { new object[] { "Luis" } }, filas);
            Assert.Equal(1, cuantos);
            Assert.Equal(new object[] { 1 }, parametros);
        }
    }

    [Fact]
    public void AS_ApplyUpdates_inserta_filas_y_cuenta_las_fallidas()
    {
        using (KNmCaltu k = Conectado())
        {
            Tabla(k, "altas");
            object[] filas = { new object[] { 4, "Eva" }, new object[] { 5, "Juan" } };
            // With no failed rows the server returns null, which reaches the client as DBNull.
            Assert.Equal(DBNull.Value, k.AS_ApplyUpdates("altas", filas, -1, out cuantos, ref dueno));
            Assert.Equal(0, cuantos);
            // Id 1 already exists, so only that row fails with a UNIQUE error, while Rosa is
            // inserted. That leaves 3 seeded rows plus 2 earlier rows plus 1 new row, 6 in all.
            filas = new object[] { new object[] { 1, "Otra" }, new object[] { 6, "Rosa" } };
            object errores = k.AS_ApplyUpdates("altas", filas, -1, out cuantos, ref dueno);
            Assert.Equal(1, cuantos);
            Assert.Contains("UNIQUE", (string)((object[])errores)[0]);
            Assert.Equal(6, Sql(k, "select * from altas").Length);
        }
    }

    [Fact]
    public void AS_GetParams_da_las_columnas_o_la_falla_de_la_base()
    {
        using (KNmCaltu k = Conectado())
        {
            Tabla(k, "parametros");
            Assert.Equal(new object[] { "id", "nombre" }, k.AS_GetParams("parametros", ref dueno));
            // The missing table raises a SQLite error whose message names it. The server turns it
            // into a fault and the client into a COMException.
            Assert.Contains("no_existe", Assert.Throws<COMException>(() => k.AS_GetParams("no_existe", ref dueno)).Message);
        }
    }

    [Fact]
    public void AS_RowRequest_da_la_fila_de_la_clave()
    {
        using (KNmCaltu k = Conectado())
        {
            Tabla(k, "fila");
            // The first column, id, is taken as the key, so Row 2 selects (2, Luis).
            Assert.Equal(new object[] { 2L, "Luis" }, k.AS_RowRequest("fila", 2, 0, ref dueno));
        }
    }

    [Fact]
    public void AS_DataRequest_devuelve_los_datos_y_envia_DBNull_como_vacio()
    {
        using (KNmCaltu k = Conectado())
        {
            Assert.Equal(new object[] { "a", 1 }, k.AS_DataRequest("fila", new object[] { "a", 1 }));
            // A DBNull Data travels as {""} and is echoed back unchanged.
            Assert.Equal(new object[] { "" }, k.AS_DataRequest("fila", DBNull.Value));
        }
    }

    [Fact]
    public void AS_Execute_corre_el_comando_con_sus_parametros()
    {
        using (KNmCaltu k = Conectado())
        {
            Tabla(k, "ejecutar");
            object parametros = new object[] { "Ana Maria", 1 };
            k.AS_Execute("ejecutar", "update ejecutar set nombre = @p1 where id = @p2", ref parametros, ref dueno);
            Assert.Equal(new object[] { new object[] { "Ana Maria" } }, Sql(k, "select nombre from ejecutar where id = 1"));
        }
    }

    [Fact]
    public void EjecutarSQL_enlaza_valores_o_da_el_error_de_la_base()
    {
        using (KNmCaltu k = Conectado())
        {
            Tabla(k, "consulta");
            // 1 and 3 bind to @p1 and @p2, leaving only id 2.
            Assert.Equal(new object[] { new object[] { "Luis" } }, Sql(k, "select nombre from consulta where id > @p1 and id < @p2", 1, 3));
            // A statement error comes back as the return value 1 with SQLite's message, not as an
            // exception.
            Assert.Equal(1, k.EjecutarSQL(new object[] { "select * from no_existe" }, out datos, out error));
            Assert.Contains("no_existe", error);
        }
    }

    [Fact]
    public void ManejoDeTransac_deshace_y_confirma()
    {
        using (KNmCaltu k = Conectado())
        {
            Tabla(k, "transac");
            // BEGIN, the delete and ROLLBACK all run on this session's one connection, so the
            // delete belongs to the transaction and the 3 rows come back.
            Assert.Equal(0, k.ManejoDeTransac(new object[] { "BEGIN" }, out datos, out error));
            Sql(k, "delete from transac");
            Assert.Equal(0, k.ManejoDeTransac(new object[] { "ROLLBACK" }, out datos, out error));
            Assert.Equal(3, Sql(k, "select * from transac").Length);
            // This BEGIN's result is not checked; the COMMIT below is.
            k.ManejoDeTransac(new object[] { "BEGIN" }, out datos, out error);
            Sql(k, "delete from transac");
            Assert.Equal(0, k.ManejoDeTransac(new object[] { "COMMIT" }, out datos, out error));
            Assert.Empty(Sql(k, "select * from transac"));
        }
    }

    [Fact]
    public void Generic_devuelve_lo_recibido_y_su_cuenta()
    {
        using (KNmCaltu k = Conectado())
        {
            Assert.Equal(2, k.Generic(new object[] { "a", "b" }, out datos));
            Assert.Equal(new object[] { "a", "b" }, datos);
        }
    }

    [Fact]
    public void BuscarFechaServidor_da_la_hora_del_servidor()
    {
        using (KNmCaltu k = Conectado())
            Assert.InRange(k.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void ActualizarSalidas_AsignaEmpresa_y_GenerarRMT_quedan_en_la_bitacora()
    {
        using (KNmCaltu k = Conectado())
        {
            k.ActualizarSalidas("NOMINA");
            k.AsignaEmpresa(new object[] { "01" });
            Assert.Equal(2, k.GenerarRMT(new object[] { "2026", "12" }));
            // Only this test writes bitacora, so the select sees exactly these three rows, each
            // with the session's user. GenerarRMT joins its values with ";" into "2026;12" and
            // returns their count, 2.
            object[] esperadas = { new object[] { "ActualizarSalidas", "NOMINA", "ana" }, new object[] { "AsignaEmpresa", "01", "ana" }, new object[] { "GenerarRMT", "2026;12", "ana" } };
            Assert.Equal(esperadas, Sql(k, "select * from bitacora"));
        }
    }

    [Fact]
    public void BuscarPathProgramaArreglo_da_una_ruta_por_programa()
    {
        using (KNmCaltu k = Conectado())
        {
            k.BuscarPathProgramaArreglo(new object[] { "NOMINA", "CONTAB" }, "-e 01", "A", "ana", out datos);
            // Each path is "programas/" plus the name plus ".exe " plus the parameter string.
            Assert.Equal(new object[] { "programas/NOMINA.exe -e 01", "programas/CONTAB.exe -e 01" }, datos);
        }
    }

    [Fact]
    public void Sesion_caida_se_reconstruye_y_reintenta_o_avisa_inactividad()
    {
        // Four clients, each with a session of its own.
        using (KNmCaltu registros = Conectado())
        using (KNmCaltu altas = Conectado())
        using (KNmCaltu sql = Conectado())
        using (KNmCaltu generico = Conectado())
        {
            Tabla(registros, "caida");
            // Reopening the host drops all four sessions.
            servidor.Reabrir("secreto");
            object parametros = "";
            // The read is rebuilt on a new session and retried, so it still sees the 3 rows.
            Assert.Equal(3, ((object[])registros.AS_GetRecords("caida", -1, out cuantos, 0, "", ref parametros, ref dueno)).Length);
            // Mono reports the dropped session as a timeout, after which an update or a statement,
            // which may already have reached the server, is not resent.
            Action[] sinReintento =
            {
                () => altas.AS_ApplyUpdates("caida", new object[] { new object[] { 4, "Eva" } }, -1, out cuantos, ref dueno),
                () => sql.EjecutarSQL(new object[] { "insert into caida values (5, 'Rosa')" }, out datos, out error),
                () => generico.Generic(new object[] { "x" }, out datos)
            };
            foreach (Action llamada in sinReintento)
                Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", Assert.Throws<COMException>(llamada).Message);
            // Still 3 rows: neither insert ran.
            Assert.Equal(3, Sql(registros, "select * from caida").Length);
        }
    }

    [Fact]
    public void Dispose_cierra_la_sesion_o_aborta_el_canal_fallido()
    {
        using (KNmCaltu otra = Conectado())
        {
            KNmCaltu k = Conectado();
            Tabla(k, "cierre");
            k.ManejoDeTransac(new object[] { "BEGIN" }, out datos, out error);
            Sql(k, "insert into cierre values (4, 'Eva')");
            k.Dispose();
            // The closed session's connection rolled its transaction back and let go of its lock.
            Sql(otra, "insert into cierre values (5, 'Rosa')");
            // The 3 seeded rows plus Rosa make 4, because Eva's uncommitted row is gone.
            Assert.Equal(4, Sql(otra, "select * from cierre").Length);

            KNmCaltu fallida = Conectado();
            // The private field com holds the client channel.
            IClientChannel canal = (IClientChannel)typeof(KNmCaltu).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fallida);
            // Mono faults no channel when its connection drops, so the test faults it as WCF would.
            RealProxy proxy = RemotingServices.GetRealProxy(canal);
            // The channel is a transparent proxy, whose RealProxy keeps the inner channel in a
            // private field named channel. Invoking CommunicationObject's non-public Fault on that
            // inner channel moves it to Faulted.
            object interno = proxy.GetType().GetField("channel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy);
            typeof(CommunicationObject).GetMethod("Fault", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(interno, null);
            Assert.Equal(CommunicationState.Faulted, canal.State);
            // Close throws on a Faulted channel. Dispose still leaves the channel Closed, the
            // state that Abort reaches.
            fallida.Dispose();
            Assert.Equal(CommunicationState.Closed, canal.State);
        }
    }
}
