// Plays the client program's part: mono Example.exe HOST PORT USER PASSWORD
using System;
using System.Text;
using KNmCtrelBD;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Turns a reply into one printable line. A byte array is read as a UTF-8 data packet and
        /// its tabs and newlines become " | " and "; ", so the packet "2\tLUIS\n3\tEva" prints as
        /// "2 | LUIS; 3 | Eva". An object array is joined inside braces. Anything else goes through
        /// Convert.ToString, so null prints as an empty string.
        /// </summary>
        private static string Texto(object valor)
        {
            if (valor is byte[])
            {
                return Encoding.UTF8.GetString((byte[])valor).Replace("\t", " | ").Replace("\n", "; ");
            }
            if (valor is object[])
            {
                return "{" + string.Join(", ", (object[])valor) + "}";
            }
            return Convert.ToString(valor);
        }

        /// <summary>
        /// Expects host, port, user and password in args[0] to args[3]; a missing argument throws
        /// IndexOutOfRangeException before anything is sent. The AppServerService stub rejects any
        /// call made before a successful ProgramLogin, so the login comes first and a nonzero
        /// result ends the run.
        /// </summary>
        public static void Main(string[] args)
        {
            using (KNmCtrel ctrl = new KNmCtrel())
            {
                ctrl.Set_Appserver(args[0], args[1]);
                object salida;
                string error;
                int login = ctrl.ProgramLogin(new object[] { args[2], args[3] }, out salida, out error);
                Console.WriteLine("ProgramLogin: " + login + " " + Texto(salida) + " " + error);
                if (login != 0)
                {
                    return;
                }
                ctrl.AsignaEmpresa(new object[] { "EMP01" });
                Console.WriteLine("AsignaEmpresa: EMP01");
                // Against the AppServerService stub this prints 2 and {USER, EMP01, hola, 7}: the
                // stub returns the input length and puts the session user and the company set just
                // above ahead of the input.
                int n = ctrl.Generic(new object[] { "hola", 7 }, out salida);
                Console.WriteLine("Generic: " + n + " " + Texto(salida));
                Console.WriteLine("BuscarFechaServidor: " + ctrl.BuscarFechaServidor());
                ctrl.ActualizarSalidas("NOM001");
                Console.WriteLine("ActualizarSalidas: NOM001");
                Console.WriteLine("GenerarRMT: " + ctrl.GenerarRMT(new object[] { "linea 1", "linea 2" }));
                ctrl.BuscarPathProgramaArreglo(new object[] { "NOM001", "NOM002" }, "-e EMP01", "A", args[2], out salida);
                Console.WriteLine("BuscarPathProgramaArreglo: " + Texto(salida));
                // On a server that already has empleados, for example on a second run against the
                // same server process, the create fails and its error is printed, but the run goes
                // on.
                n = ctrl.EjecutarSQL(new object[] { "create table empleados (codigo integer, nombre text)" }, out salida, out error);
                Console.WriteLine("EjecutarSQL create: " + n + " " + error);
                n = ctrl.EjecutarSQL(new object[] { "insert into empleados values (?, ?)", 1, "Ana" }, out salida, out error);
                Console.WriteLine("EjecutarSQL insert: " + n + " " + error);
                // EjecutarSQL flattens all rows into one array, so on a fresh server the single
                // salidas row added by ActualizarSalidas prints as {USER, NOM001}.
                n = ctrl.EjecutarSQL(new object[] { "select usuario, programa from salidas" }, out salida, out error);
                Console.WriteLine("EjecutarSQL select: " + n + " " + Texto(salida));

                object owner = null;
                // The delta is UTF-8 text with one statement per line. The stub runs each line on
                // its own and returns a packet of the failures, and the tests expect DBNull when
                // none failed, which the check below handles.
                object delta = Encoding.UTF8.GetBytes("insert into empleados values (2, 'Luis')\ninsert into empleados values (3, 'Eva')");
                int errores;
                object resultado = ctrl.AS_ApplyUpdates("empleados", delta, 0, out errores, ref owner);
                Console.WriteLine("AS_ApplyUpdates: " + errores + " errores, " + (resultado is DBNull ? "DBNull" : Texto(resultado)));
                object parametros = "Luis";
                ctrl.AS_Execute("empleados", "update empleados set nombre = upper(nombre) where nombre = ?", ref parametros, ref owner);
                Console.WriteLine("AS_Execute: update");
                parametros = 1;
                int filas;
                // With codigo > 1, a fresh server returns rows 2 and 3. Luis is already uppercased
                // by the AS_Execute above, so filas is 2 and the text reads "2 | LUIS; 3 | Eva".
                resultado = ctrl.AS_GetRecords("empleados", -1, out filas, 0, "select * from empleados where codigo > ?", ref parametros, ref owner);
                Console.WriteLine("AS_GetRecords: " + filas + " filas: " + Texto(resultado));
                Console.WriteLine("AS_GetProviderNames: " + Texto(ctrl.AS_GetProviderNames()));
                Console.WriteLine("AS_GetParams: " + Texto(ctrl.AS_GetParams("empleados", ref owner)));
                Console.WriteLine("AS_DataRequest: " + Texto(ctrl.AS_DataRequest("empleados", new object[] { "a", 2 })));
                Console.WriteLine("AS_RowRequest: " + Texto(ctrl.AS_RowRequest("empleados", "fila 1", 0, ref owner)));
            }
        }
    }
}
