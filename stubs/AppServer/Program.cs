// Stand-in for the app server that KNmCtrel calls: it hosts the project's own contract
// IAppServerService over net.tcp on localhost, with one in-memory SQLite database for the process.
// Start: mono AppServer.exe PORT USER PASSWORD; it runs until Enter is pressed or it is killed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using KNmCtrelBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerService : IAppServerService
    {
        private static readonly SqliteConnection Base = AbrirBase();
        private static string g_usuario;
        private static string g_clave;

        private string usuario;
        private string empresa = "";

        public static void Main(string[] args)
        {
            ServiceHost host = Abrir(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("AppServer en net.tcp://localhost:" + args[0] + "/IAppServerService");
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            host.Close();
        }

        /// <summary>
        /// Opens the host on localhost:puerto; ProgramLogin accepts only usuario and clave.
        /// </summary>
        public static ServiceHost Abrir(int puerto, string usuario, string clave)
        {
            g_usuario = usuario;
            g_clave = clave;
            ServiceHost host = new ServiceHost(typeof(AppServerService));
            host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + puerto + "/IAppServerService");
            host.Open();
            return host;
        }

        private static SqliteConnection AbrirBase()
        {
            SqliteConnection conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            using (SqliteCommand comando = new SqliteCommand("create table salidas (usuario text, programa text)", conexion))
            {
                comando.ExecuteNonQuery();
            }
            return conexion;
        }

        /// <summary>
        /// Runs sql with valores as its ? parameters and returns the rows, a database null as null.
        /// </summary>
        private static List<object[]> Ejecutar(string sql, IEnumerable<object> valores)
        {
            List<object[]> filas = new List<object[]>();
            lock (Base)
            {
                using (SqliteCommand comando = new SqliteCommand(sql, Base))
                {
                    foreach (object valor in valores)
                    {
                        comando.Parameters.Add(new SqliteParameter { Value = valor });
                    }
                    using (SqliteDataReader lector = comando.ExecuteReader())
                    {
                        while (lector.Read())
                        {
                            object[] fila = new object[lector.FieldCount];
                            lector.GetValues(fila);
                            filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                        }
                    }
                }
            }
            return filas;
        }

        /// <summary>
        /// A data packet: UTF-8 text, a line per row or item, values separated by tabs.
        /// </summary>
        private static byte[] Paquete(IEnumerable<object[]> filas)
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", filas.Select(f => string.Join("\t", f))));
        }

        private void Sesion()
        {
            if (usuario == null)
            {
                throw new FaultException("Sesion sin ProgramLogin");
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN.Length == 2 && Equals(pDataIN[0], g_usuario) && Equals(pDataIN[1], g_clave))
            {
                usuario = g_usuario;
                pDataOUT = new object[] { usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave incorrectos";
            return 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = new object[] { usuario, empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion();
            empresa = Convert.ToString(pDataIN[0]);
        }

        public DateTime BuscarFechaServidor()
        {
            Sesion();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Sesion();
            Ejecutar("insert into salidas (usuario, programa) values (?, ?)", new object[] { usuario, pStCodProg });
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Sesion();
            Console.WriteLine("GenerarRMT de " + usuario + ": " + string.Join(", ", pDataIN));
            return pDataIN.Length;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = pArrPrograma.Select(p => (object)(Path.Combine(Environment.CurrentDirectory, p + ".exe") + " " + pStParams)).ToArray();
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion();
            pStError = "";
            try
            {
                pDataOUT = Ejecutar((string)pDataIN[0], pDataIN.Skip(1)).SelectMany(f => f).ToArray();
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }

        public object AS_GetProviderNames()
        {
            Sesion();
            return Paquete(Ejecutar("select name from sqlite_master where type = 'table'", new object[0]));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Sesion();
            List<object[]> filas = Ejecutar(CommandText, Params);
            RecsOut = filas.Count;
            return Paquete(filas);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Sesion();
            Ejecutar(CommandText, Params == null ? new object[0] : new object[] { Params });
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Sesion();
            List<object[]> errores = new List<object[]>();
            foreach (string sql in Encoding.UTF8.GetString((byte[])Delta).Split('\n'))
            {
                try
                {
                    Ejecutar(sql, new object[0]);
                }
                catch (SqliteException e)
                {
                    errores.Add(new object[] { e.Message });
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : Paquete(errores);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Sesion();
            return Paquete(Ejecutar("select name from pragma_table_info(?)", new object[] { ProviderName }));
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion();
            return Paquete(Data.Select(i => new object[] { i }));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Sesion();
            return Row;
        }
    }
}
