/*
 * Exercises KNmCtrel against the in-process AppServerService over net.tcp on loopback. The
 * Servidor class fixture opens one shared host on a free port for user ana with password secreto.
 * Most tests log in through Conectar and run statements through Sql, which asserts a zero return.
 * Tests that time out a call or restart the host use a Servidor of their own. AppServerService
 * keeps one static in-memory SQLite database for the whole process, so tables made by any test or
 * host stay visible to all the others, and each test creates tables under its own names.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using AppServer;
using KNmCtrelBD;
using Xunit;

namespace KNmCtrelBD.Tests
{
    public sealed class Servidor : IDisposable
    {
        public readonly int Puerto = PuertoLibre();
        public ServiceHost Host;

        public Servidor()
        {
            Host = AppServerService.Abrir(Puerto, "ana", "secreto");
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port. The listener is stopped right away
        /// so the host can bind that same number.
        /// </summary>
        private static int PuertoLibre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        /// <summary>
        /// Closing and reopening on the same port drops every open client session while the address
        /// stays valid. The new host shares the static database, so earlier tables survive.
        /// </summary>
        public void Reiniciar()
        {
            Host.Close();
            Host = AppServerService.Abrir(Puerto, "ana", "secreto");
        }

        public void Dispose()
        {
            Host.Close();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one Servidor before the first test of this class, share it
    /// across all the tests and dispose it after the last.
    /// </summary>
    public class KNmCtrelTests : IClassFixture<Servidor>
    {
        private readonly Servidor servidor;
        /// <summary>
        /// Passed by ref to the AS_* calls; it starts as null and none of the assertions read it.
        /// </summary>
        private object owner;

        public KNmCtrelTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// Uses the shared server unless s is given, and fails the test unless the login returns 0.
        /// The caller must dispose the returned client.
        /// </summary>
        private KNmCtrel Conectar(Servidor s = null)
        {
            KNmCtrel ctrl = new KNmCtrel();
            ctrl.Set_Appserver("localhost", (s ?? servidor).Puerto.ToString());
            object salida;
            string error;
            Assert.Equal(0, ctrl.ProgramLogin(new object[] { "ana", "secreto" }, out salida, out error));
            return ctrl;
        }

        /// <summary>
        /// The first element is the statement and the rest fill its ? parameters. The server
        /// flattens all result rows into one array, so "select 1 + ?, 'b', null" with 2 gives {3L,
        /// "b", null}.
        /// </summary>
        private static object[] Sql(KNmCtrel ctrl, params object[] sql)
        {
            object salida;
            string error;
            Assert.Equal(0, ctrl.EjecutarSQL(sql, out salida, out error));
            return (object[])salida;
        }

        /// <summary>
        /// A statement that keeps the server busy for a while after it has changed the data.
        /// </summary>
        private const string Lento = "select count(*) from (with recursive c(x) as (select 1 union all select x + 1 from c where x < 10000000) select x from c)";

        /// <summary>
        /// Makes the client give up on the reply before the server has sent it. Used on a server of
        /// its own: under Mono, a host whose reply finds the session aborted resets the next
        /// connection it accepts.
        /// </summary>
        private static void PlazoCorto(KNmCtrel ctrl)
        {
            // Reads the private field com of KNmCtrel by reflection and casts it to
            // IContextChannel. If that field is renamed, GetField returns null and this line
            // throws.
            IContextChannel canal = (IContextChannel)typeof(KNmCtrel).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ctrl);
            canal.OperationTimeout = TimeSpan.FromMilliseconds(300);
        }

        private static string Texto(object paquete)
        {
            return Encoding.UTF8.GetString((byte[])paquete);
        }

        /// <summary>
        /// No address has been set yet, so the call is expected to fail as a COMException rather
        /// than reach any server.
        /// </summary>
        [Fact]
        public void LlamadaAntesDeSetAppserverEsCOMException()
        {
            object salida;
            string error;
            Assert.Throws<COMException>(() => new KNmCtrel().ProgramLogin(new object[] { "ana", "secreto" }, out salida, out error));
        }

        [Fact]
        public void ProgramLogin()
        {
            using (KNmCtrel ctrl = new KNmCtrel())
            {
                ctrl.Set_Appserver("localhost", servidor.Puerto.ToString());
                object salida;
                string error;
                // A wrong password returns 1 with an empty output array and the server's message.
                // The correct one returns 0 and echoes the user.
                Assert.Equal(1, ctrl.ProgramLogin(new object[] { "ana", "mal" }, out salida, out error));
                Assert.Empty((object[])salida);
                Assert.Equal("Usuario o clave incorrectos", error);
                Assert.Equal(0, ctrl.ProgramLogin(new object[] { "ana", "secreto" }, out salida, out error));
                Assert.Equal(new object[] { "ana" }, (object[])salida);
            }
        }

        [Fact]
        public void LlamadaSinLoginEsCOMExceptionConElTextoDelServidor()
        {
            using (KNmCtrel ctrl = new KNmCtrel())
            {
                ctrl.Set_Appserver("localhost", servidor.Puerto.ToString());
                // The server throws a FaultException because this session never logged in. The
                // test expects its text to reach the caller inside a COMException.
                COMException e = Assert.Throws<COMException>(() => ctrl.BuscarFechaServidor());
                Assert.Contains("Sesion sin ProgramLogin", e.Message);
            }
        }

        [Fact]
        public void GenericYAsignaEmpresa()
        {
            using (KNmCtrel ctrl = Conectar())
            {
                object salida;
                // The server returns its input length and puts user and company ahead of the
                // input. So 1 and {ana, "", ""} mean DBNull.Value arrived as a one-element array
                // holding an empty string. The company is still "" because this new session has
                // not called AsignaEmpresa.
                Assert.Equal(1, ctrl.Generic(DBNull.Value, out salida));
                Assert.Equal(new object[] { "ana", "", "" }, (object[])salida);
                ctrl.AsignaEmpresa(new object[] { "EMP01" });
                Assert.Equal(2, ctrl.Generic(new object[] { "x", 7 }, out salida));
                Assert.Equal(new object[] { "ana", "EMP01", "x", 7 }, (object[])salida);
            }
        }

        [Fact]
        public void BuscarFechaServidor()
        {
            using (KNmCtrel ctrl = Conectar())
            {
                // The server runs in this process and uses DateTime.Now, so a one-minute window on
                // each side allows only for timing.
                Assert.InRange(ctrl.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void ActualizarSalidasYGenerarRMT()
        {
            using (KNmCtrel ctrl = Conectar())
            {
                ctrl.ActualizarSalidas("PRG42");
                // ActualizarSalidas inserts a row pairing the session user with the program code,
                // so the row can be found by that code.
                Assert.Equal(new object[] { "ana" }, Sql(ctrl, "select usuario from salidas where programa = ?", "PRG42"));
                Assert.Equal(3, ctrl.GenerarRMT(new object[] { "a", "b", "c" }));
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo()
        {
            using (KNmCtrel ctrl = Conectar())
            {
                object salida;
                ctrl.BuscarPathProgramaArreglo(new object[] { "NOM001" }, "-e 1", "A", "ana", out salida);
                // The host runs in-process, so its Environment.CurrentDirectory is the test's own.
                Assert.Equal(new object[] { System.IO.Path.Combine(Environment.CurrentDirectory, "NOM001.exe") + " -e 1" }, (object[])salida);
            }
        }

        [Fact]
        public void EjecutarSQL()
        {
            using (KNmCtrel ctrl = Conectar())
            {
                // SQLite integer arithmetic comes back as long, hence 3L, and a database null
                // comes back as null.
                Assert.Equal(new object[] { 3L, "b", null }, Sql(ctrl, "select 1 + ?, 'b', null", 2));
                object salida;
                string error;
                // The misspelled keyword raises a SqliteException, which the server turns into
                // return value 1 with the message in error.
                Assert.Equal(1, ctrl.EjecutarSQL(new object[] { "selec 1" }, out salida, out error));
                Assert.Contains("syntax error", error);
            }
            // A server of its own, because the timed-out session would disturb the shared host, as
            // described on PlazoCorto.
            using (Servidor propio = new Servidor())
            using (KNmCtrel ctrl = Conectar(propio))
            {
                Sql(ctrl, "create table una_vez (n integer)");
                PlazoCorto(ctrl);
                object salida;
                string error;
                // Lento keeps the server busy well past the 300 ms limit after its one row is
                // inserted. The client gives up while the server still finishes the insert.
                COMException e = Assert.Throws<COMException>(() => ctrl.EjecutarSQL(new object[] { "insert into una_vez " + Lento }, out salida, out error));
                Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
                // Count 1 shows the insert was kept although the client timed out, and that the
                // same client can still run statements afterwards.
                Assert.Equal(new object[] { 1L }, Sql(ctrl, "select count(*) from una_vez"));
            }
        }

        [Fact]
        public void AS_GetProviderNamesYAS_GetParams()
        {
            using (KNmCtrel ctrl = Conectar())
            {
                Sql(ctrl, "create table proveedores (codigo integer, nombre text)");
                // Contains, not equality, because tables from other tests share the database.
                Assert.Contains("proveedores", Texto(ctrl.AS_GetProviderNames()).Split('\n'));
                // The packet lists one column name per line in table order.
                Assert.Equal("codigo\nnombre", Texto(ctrl.AS_GetParams("proveedores", ref owner)));
            }
        }

        [Fact]
        public void AS_GetRecords()
        {
            using (KNmCtrel ctrl = Conectar())
            {
                int filas;
                object parametros = 5;
                // 5 fills the ? parameter, so 1 + 5 gives "6\tx" on a single row and filas is 1.
                Assert.Equal("6\tx", Texto(ctrl.AS_GetRecords("p", -1, out filas, 0, "select 1 + ?, 'x'", ref parametros, ref owner)));
                Assert.Equal(1, filas);
                // The test expects the ref parameter to read "" after the call.
                Assert.Equal("", parametros);
                parametros = DBNull.Value;
                // "select ? = ''" returns 1, so DBNull.Value reaches the server as an empty
                // string.
                Assert.Equal("1", Texto(ctrl.AS_GetRecords("p", -1, out filas, 0, "select ? = ''", ref parametros, ref owner)));
            }
        }

        [Fact]
        public void AS_ApplyUpdates()
        {
            using (KNmCtrel ctrl = Conectar())
            {
                int errores;
                object delta = Encoding.UTF8.GetBytes("create table cambios (n integer)\ninsert into cambios values (4)");
                // No statement failed, so the server returns null, and the test expects the client
                // to hand back DBNull.Value.
                Assert.Equal(DBNull.Value, ctrl.AS_ApplyUpdates("cambios", delta, 0, out errores, ref owner));
                Assert.Equal(0, errores);
                Assert.Equal(new object[] { 4L }, Sql(ctrl, "select n from cambios"));
            }
            // The table cambios already exists on this new host because the database is static for
            // the process.
            using (Servidor propio = new Servidor())
            using (KNmCtrel ctrl = Conectar(propio))
            {
                int errores;
                PlazoCorto(ctrl);
                // The insert runs first and commits on its own, then Lento outlasts the 300 ms
                // limit.
                object delta = Encoding.UTF8.GetBytes("insert into cambios values (5)\n" + Lento);
                COMException e = Assert.Throws<COMException>(() => ctrl.AS_ApplyUpdates("cambios", delta, 0, out errores, ref owner));
                Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
                // The count shows the insert before the slow statement was applied despite the
                // timeout.
                Assert.Equal(new object[] { 1L }, Sql(ctrl, "select count(*) from cambios where n = 5"));
            }
        }

        [Fact]
        public void AS_ExecuteAS_DataRequestYAS_RowRequest()
        {
            using (KNmCtrel ctrl = Conectar())
            {
                Sql(ctrl, "create table ejecutar (n integer)");
                object parametros = 9;
                // A single parameter value is wrapped by the server as the only ? parameter.
                ctrl.AS_Execute("ejecutar", "insert into ejecutar values (?)", ref parametros, ref owner);
                Assert.Equal(new object[] { 9L }, Sql(ctrl, "select n from ejecutar"));
                // Each item of the data becomes one line of the packet.
                Assert.Equal("a\n2", Texto(ctrl.AS_DataRequest("p", new object[] { "a", 2 })));
                // The row comes back unchanged and is not wrapped in a packet.
                Assert.Equal("fila", ctrl.AS_RowRequest("p", "fila", 0, ref owner));
            }
        }

        [Fact]
        public void DisposeCierraElCanal()
        {
            // Not in a using block, because the test needs to call the client after disposing it.
            KNmCtrel ctrl = Conectar();
            ctrl.Dispose();
            COMException e = Assert.Throws<COMException>(() => ctrl.BuscarFechaServidor());
            Assert.Contains("Disposed", e.Message);
        }

        [Fact]
        public void TrasCaerElServidorReconectaYRepiteElLogin()
        {
            using (Servidor propio = new Servidor())
            using (KNmCtrel ctrl = Conectar(propio))
            {
                // Mono fails the first call on a dropped channel with TimeoutException.
                propio.Reiniciar();
                int filas;
                object parametros = DBNull.Value;
                // Despite the dropped session, the test expects the statement's result, with the
                // login redone.
                Assert.Equal("7", Texto(ctrl.AS_GetRecords("p", -1, out filas, 0, "select 7", ref parametros, ref owner)));

                // A timeout reconnects and logs in again, but does not repeat the statement.
                propio.Reiniciar();
                object salida;
                string error;
                COMException e = Assert.Throws<COMException>(() => ctrl.EjecutarSQL(new object[] { "select 8" }, out salida, out error));
                Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
                // After the timeout, the next call succeeds, so the session is logged in again;
                // the stub rejects any call made before login.
                Assert.Equal(new object[] { 8L }, Sql(ctrl, "select 8"));

                propio.Reiniciar();
                // A call after a restart times out for Generic too, not only for EjecutarSQL.
                e = Assert.Throws<COMException>(() => ctrl.Generic(new object[] { "x" }, out salida));
                Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
            }
        }
    }
}
