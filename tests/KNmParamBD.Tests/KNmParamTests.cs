using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace KNmParamBD.Tests
{
    public class KNmParamTests : IClassFixture<ServidorPrueba>, IDisposable
    {
        readonly ServidorPrueba servidor;
        // Under Mono, many sessions left open in one process stall the client, and a session opened
        // just as another closes can be lost by the server's listener: each test closes its own,
        // then gives the server a moment.
        readonly List<KNmParam> abiertos = new List<KNmParam>();
        /// <summary>
        /// Targets for out and ref arguments. xUnit makes a new instance per test, so owner starts
        /// null in each one, but within a test any call may change it, as AS_Execute does.
        /// </summary>
        object owner = null;
        object salida;
        string error;
        int numero;

        public KNmParamTests(ServidorPrueba servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// Runs after each test: closes every client the test opened, then waits 300 ms before the
        /// next test opens sessions.
        /// </summary>
        public void Dispose()
        {
            abiertos.ForEach(p => p.Dispose());
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// Every client has to come from here so that Dispose closes it.
        /// </summary>
        KNmParam Nuevo()
        {
            KNmParam param = new KNmParam();
            param.Set_Appserver("localhost", servidor.Puerto);
            abiertos.Add(param);
            return param;
        }

        /// <summary>
        /// Asserts a login result of 0. The server keeps the user per session and puts it in later
        /// replies, as several tests check.
        /// </summary>
        KNmParam Conectado(string usuario)
        {
            KNmParam param = Nuevo();
            Assert.Equal(0, param.ProgramLogin(new object[] { usuario }, out salida, out error));
            return param;
        }

        static byte[] Paquete(string texto)
        {
            return Encoding.UTF8.GetBytes(texto);
        }

        /// <summary>
        /// The server appends the packet to the provider's list, creating the provider on first
        /// use. Calls that need an existing provider fault with "No existe el proveedor" otherwise.
        /// </summary>
        void Aplicar(KNmParam param, string proveedor, string texto)
        {
            param.AS_ApplyUpdates(proveedor, Paquete(texto), 0, out numero, ref owner);
        }

        #region trabajos
        [Fact]
        public void ProgramLogin_DevuelveLaSalidaOElErrorDelServidor()
        {
            KNmParam param = Nuevo();

            Assert.Equal(0, param.ProgramLogin(new object[] { "ana" }, out salida, out error));
            Assert.Equal("ana", ((object[])salida)[0]);

            // An empty user gives 1 and the server's error text instead of logging in.
            Assert.Equal(1, param.ProgramLogin(new object[] { "" }, out salida, out error));
            Assert.Equal("Usuario vacío", error);
        }

        [Fact]
        public void AsignaEmpresa_LasRespuestasLlevanLaEmpresa()
        {
            KNmParam param = Conectado("ana");
            param.AsignaEmpresa(new object[] { "07" });
            param.Generic(new object[] { "x" }, out salida);
            // The server appends the session's user and company to Generic's input, so the company
            // comes last.
            Assert.Equal("07", ((object[])salida).Last());
        }

        [Fact]
        public void AS_GetProviderNames_DevuelveLosProveedores()
        {
            KNmParam param = Conectado("ana");
            Aplicar(param, "Nombres1", "a");
            Aplicar(param, "Nombres2", "b");
            string nombres = (string)param.AS_GetProviderNames();
            // Contains, not an exact list, because the shared server also holds providers from
            // other tests.
            Assert.Contains("Nombres1", nombres.Split(','));
            Assert.Contains("Nombres2", nombres.Split(','));
        }

        [Fact]
        public void AS_ApplyUpdates_GuardaElPaqueteYDevuelveDBNull()
        {
            KNmParam param = Conectado("ana");
            // The server returns null here. The test expects it to reach the caller as
            // DBNull.Value, with an error count of 0.
            Assert.Equal(DBNull.Value, param.AS_ApplyUpdates("Aplicar", Paquete("fila"), 0, out numero, ref owner));
            Assert.Equal(0, numero);
            object parametros = "";
            // An empty CommandText is passed because the server faults on null. Count -1 reads
            // every stored packet, since the server limits the count only when it is above 0.
            Assert.Equal(Paquete("fila"), param.AS_GetRecords("Aplicar", -1, out numero, 0, "", ref parametros, ref owner));
        }

        [Fact]
        public void AS_GetRecords_DevuelveLosPaquetesYRecsOut()
        {
            KNmParam param = Conectado("ana");
            Aplicar(param, "Registros", "uno");
            Aplicar(param, "Registros", "dos");
            object parametros = "";
            // Packets come back concatenated in the order stored: "uno" then "dos" give "unodos".
            // RecsOut counts packets (2), not bytes.
            Assert.Equal(Paquete("unodos"), param.AS_GetRecords("Registros", -1, out numero, 0, "", ref parametros, ref owner));
            Assert.Equal(2, numero);
        }

        [Fact]
        public void AS_GetParams_DevuelveLosParametrosDelProveedor()
        {
            KNmParam param = Conectado("ana");
            Aplicar(param, "Parametros", "a");
            object parametros = new object[] { "p1", "p2" };
            // The server keeps the Params of the last AS_GetRecords per provider, and AS_GetParams
            // joins their texts with commas.
            param.AS_GetRecords("Parametros", -1, out numero, 0, "", ref parametros, ref owner);
            Assert.Equal("p1,p2", param.AS_GetParams("Parametros", ref owner));
        }

        [Fact]
        public void AS_RowRequest_DevuelveLaFilaDelProveedor()
        {
            KNmParam param = Conectado("ana");
            Aplicar(param, "Filas", "a");
            // The server answers with the provider name, a comma and the row decoded as UTF-8.
            Assert.Equal("Filas,fila 3", param.AS_RowRequest("Filas", Paquete("fila 3"), 1, ref owner));
        }

        [Fact]
        public void AS_DataRequest_DevuelveLaRespuestaYEnviaDBNullComoVacio()
        {
            KNmParam param = Conectado("ana");
            Aplicar(param, "Datos", "a");
            // The server decodes byte arrays as UTF-8 and converts other values to text, so the
            // items read as d1 and d2.
            Assert.Equal("Datos,d1,d2", param.AS_DataRequest("Datos", new object[] { Paquete("d1"), "d2" }));
            // Nothing follows the comma: the test expects DBNull to arrive as data that joins to
            // an empty string.
            Assert.Equal("Datos,", param.AS_DataRequest("Datos", DBNull.Value));
        }

        [Fact]
        public void AS_Execute_DevuelveParamsYOwnerData()
        {
            KNmParam param = Conectado("ana");
            param.AsignaEmpresa(new object[] { "07" });
            Aplicar(param, "Ejecutar", "a");
            object parametros = null;
            // The server sets Params to the command, session user and company joined by commas,
            // and OwnerData to the provider name.
            param.AS_Execute("Ejecutar", "cmd", ref parametros, ref owner);
            Assert.Equal("cmd,ana,07", parametros);
            Assert.Equal("Ejecutar", owner);
        }

        [Fact]
        public void Generic_DevuelveResultadoYSalidaYEnviaDBNullComoVacio()
        {
            KNmParam param = Conectado("ana");
            // Generic returns the input length and echoes the input followed by user and company.
            // The company is empty because none was assigned.
            Assert.Equal(2, param.Generic(new object[] { "a", "b" }, out salida));
            Assert.Equal(new object[] { "a", "b", "ana", "" }, (object[])salida);
            // Result 1 and a leading empty item: DBNull is expected to reach the server as a
            // one-item array whose item reads as empty.
            Assert.Equal(1, param.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "", "ana", "" }, (object[])salida);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveElRelojDelServidor()
        {
            KNmParam param = Conectado("ana");
            // Server and test run on one machine, so the server's clock must fall within a minute
            // of the test's.
            Assert.InRange(param.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_ElServidorRegistraElPrograma()
        {
            KNmParam param = Conectado("ana");
            // The call returns nothing. Its only trace is a line the server prints, which reaches
            // Lineas asynchronously, hence the polling.
            param.ActualizarSalidas("NMPRG01");
            Assert.True(servidor.Esperar(() => servidor.Lineas.Contains("Salida actualizada: NMPRG01")));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_UnaRutaPorPrograma()
        {
            KNmParam param = Conectado("ana");
            // Each program becomes the user code, a slash and the program name, in input order.
            param.BuscarPathProgramaArreglo(new object[] { "p1", "p2" }, "", "A", "ana", out salida);
            Assert.Equal(new object[] { "ana/p1", "ana/p2" }, (object[])salida);
        }

        [Fact]
        public void GenerarRMT_DevuelveElResultadoDelServidor()
        {
            KNmParam param = Conectado("ana");
            // The server returns the number of items, so the byte array counts as one, giving 3.
            Assert.Equal(3, param.GenerarRMT(new object[] { "a", "b", Paquete("c") }));
        }

        [Fact]
        public void EjecutarSQL_DevuelveResultadoSalidaYError()
        {
            KNmParam param = Conectado("ana");
            Assert.Equal(0, param.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            Assert.Equal(new object[] { "SELECT 1", "ana" }, (object[])salida);
            // An empty statement gives 1 and the error text without running anything.
            Assert.Equal(1, param.EjecutarSQL(new object[] { "" }, out salida, out error));
            Assert.Equal("Sentencia SQL vacía", error);
        }

        [Fact]
        public void Reconexion_AS_GetRecordsReintentaYLosDemasNo()
        {
            KNmParam param = Conectado("ana");
            KNmParam otro = Conectado("luis");
            // Killing the process also drops the providers it held in memory.
            servidor.Detener();
            // Under Mono a call on a dropped channel after the server is back stalls the new
            // server's listener, so the methods that don't retry are called while it is down.
            object parametros = null;
            Assert.Throws<COMException>(() => otro.AS_Execute("Reconexion", "cmd", ref parametros, ref owner));
            Assert.Throws<COMException>(() => otro.GenerarRMT(new object[] { "a" }));
            // Restarts on the same port, so both clients aim at the new process.
            servidor.Iniciar();

            // Under Mono the dropped session shows up as a timeout, which AS_GetRecords retries.
            Aplicar(Conectado("luis"), "Reconexion", "a");
            parametros = "";
            // The session of param died with the old process. The test expects AS_GetRecords to
            // reconnect and return the one packet.
            Assert.Equal(Paquete("a"), param.AS_GetRecords("Reconexion", -1, out numero, 0, "", ref parametros, ref owner));
            // A new session starts with an empty user, so "ana" in the reply expects the client to
            // have logged in again as ana.
            Assert.Equal(0, param.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            Assert.Equal(new object[] { "SELECT 1", "ana" }, (object[])salida);
            otro.Dispose();
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            KNmParam param = Conectado("ana");
            // After Dispose the test expects any further call to fail as a COMException.
            param.Dispose();
            Assert.Throws<COMException>(() => param.GenerarRMT(new object[] { "a" }));
        }

        [Fact]
        public void KNmParam_SeExponeAComComoEstaEscrito()
        {
            // Pins the COM identity that COM clients bind to: ProgId, class and interface GUIDs,
            // and visibility of both types.
            Assert.Equal("KNmParamBD.KNmParam", typeof(KNmParam).GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Single().Value);
            Assert.Equal("FE53C64A-AD18-464C-8B1F-8B9C67D3D051", typeof(KNmParam).GUID.ToString().ToUpper());
            Assert.Equal("92D3759A-C0F1-4212-8D00-88EAEF6BA6CD", typeof(IKNmParam).GUID.ToString().ToUpper());
            Assert.True(typeof(KNmParam).GetCustomAttributes(typeof(ComVisibleAttribute), false).Cast<ComVisibleAttribute>().Single().Value);
            Assert.True(typeof(IKNmParam).GetCustomAttributes(typeof(ComVisibleAttribute), false).Cast<ComVisibleAttribute>().Single().Value);
        }
        #endregion

        #region reglas
        [Fact]
        public void AS_GetRecords_ReglasDeLosArgumentos()
        {
            KNmParam param = Conectado("ana");
            Aplicar(param, "Reglas", "a");

            // A DBNull value is expected to leave the server no parameters, so AS_GetParams gives
            // an empty string, and to come back as an empty string. The call is also expected to
            // pass with a null CommandText, though the server faults on null.
            object parametros = DBNull.Value;
            param.AS_GetRecords("Reglas", -1, out numero, 0, null, ref parametros, ref owner);
            Assert.Equal("", parametros);
            Assert.Equal("", param.AS_GetParams("Reglas", ref owner));

            // A scalar is expected to be sent as a single parameter, which AS_GetParams reads
            // back, while the ref value again comes back empty.
            parametros = "escalar";
            param.AS_GetRecords("Reglas", -1, out numero, 0, "", ref parametros, ref owner);
            Assert.Equal("", parametros);
            Assert.Equal("escalar", param.AS_GetParams("Reglas", ref owner));
        }

        [Fact]
        public void FallosDelServidor_LleganComoCOMExceptionConSuTexto()
        {
            KNmParam param = Conectado("ana");
            // The text of the server's FaultException is expected as the COMException message.
            Assert.Equal("Código de programa vacío", Assert.Throws<COMException>(() => param.ActualizarSalidas("")).Message);
            Assert.Equal("No existe el proveedor NoExiste", Assert.Throws<COMException>(() => param.AS_GetParams("NoExiste", ref owner)).Message);
        }

        [Fact]
        public async Task Timeout_NoVuelveAEnviarLasEscrituras()
        {
            // The client waits a minute for an answer; the statement keeps the providers locked
            // ten seconds longer, so both calls time out after the server has taken them.
            KNmParam param = Conectado("ana");
            KNmParam otro = Conectado("luis");
            string sentencia = "WAITFOR DELAY '00:01:10'";
            // Runs the statement on another thread. Its assertion surfaces when the task is
            // awaited.
            Task sql = Task.Run(() => Assert.Throws<COMException>(() => otro.EjecutarSQL(new object[] { sentencia }, out salida, out error)));
            // Gives the statement time to take the providers' lock before the write is sent.
            System.Threading.Thread.Sleep(2000);

            // The write waits for the lock on the server and times out at the client, but the
            // server still stores it once the lock frees.
            Assert.Throws<COMException>(() => Aplicar(param, "Timeout", "fila"));
            await sql;
            // The printed line means the statement has finished and released the lock.
            Assert.True(servidor.Esperar(() => servidor.Lineas.Contains("Sentencia ejecutada: " + sentencia)));
            // Lets the waiting write take the lock and store its packet.
            System.Threading.Thread.Sleep(500);
            object parametros = "";
            // Exactly one "fila": a resent write would have stored it twice, giving "filafila".
            Assert.Equal(Paquete("fila"), param.AS_GetRecords("Timeout", -1, out numero, 0, "", ref parametros, ref owner));
        }
        #endregion
    }
}
