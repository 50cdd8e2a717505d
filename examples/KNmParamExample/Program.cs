// Does what the COM client does: mono KNmParamExample.exe <host> <port> <user>
using System;
using System.Text;
using KNmParamBD;

/// <summary>
/// Run with host, port and user as the three arguments.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        KNmParam param = new KNmParam();
        param.Set_Appserver(args[0], args[1]);

        Object datosLogin;
        String error;
        // Prints the login result, the returned login data joined with spaces, then the error
        // text.
        Console.WriteLine("ProgramLogin: " + param.ProgramLogin(new Object[] { args[2] }, out datosLogin, out error) + " " + String.Join(" ", (Object[])datosLogin) + error);
        param.AsignaEmpresa(new Object[] { "01" });

        int errores;
        Object owner = null;
        // Stores one UTF-8 packet under provider Empleados. The read below then asks for it with
        // count -1, a null CommandText and DBNull parameters, and prints the reply as UTF-8.
        param.AS_ApplyUpdates("Empleados", Encoding.UTF8.GetBytes("Ana Pérez"), 0, out errores, ref owner);
        int registros;
        Object parametros = DBNull.Value;
        Object paquete = param.AS_GetRecords("Empleados", -1, out registros, 0, null, ref parametros, ref owner);
        Console.WriteLine("AS_GetRecords: " + registros + " " + Encoding.UTF8.GetString((byte[])paquete));
        Console.WriteLine("AS_GetProviderNames: " + param.AS_GetProviderNames());
        Console.WriteLine("BuscarFechaServidor: " + param.BuscarFechaServidor());

        Object salida;
        Console.WriteLine("EjecutarSQL: " + param.EjecutarSQL(new Object[] { "SELECT 1" }, out salida, out error) + " " + String.Join(" ", (Object[])salida) + error);
        param.Dispose();
    }
}
