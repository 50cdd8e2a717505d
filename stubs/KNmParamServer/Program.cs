// Stand-in for the application server that KNmParamBD forwards its calls to, which can't be had
// here. It hosts ServiceReference.IKNmParamWCF over net.tcp, one instance per session, and answers
// from each call's input and the session's state. Run: mono KNmParamServer.exe <port>
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using KNmParamBD.ServiceReference;

namespace KNmParamServer
{
    // Mono sends a FaultException's own text to the client only with IncludeExceptionDetailInFaults.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmParamServicio : IKNmParamWCF
    {
        #region proveedores
        // A provider is a named list of packets, shared by every session of the process.
        static readonly Dictionary<string, List<byte[]>> Proveedores = new Dictionary<string, List<byte[]>>();
        static readonly Dictionary<string, object[]> ParamsProveedores = new Dictionary<string, object[]>();

        static List<byte[]> Proveedor(string ProviderName)
        {
            List<byte[]> paquetes;
            if (!Proveedores.TryGetValue(ProviderName, out paquetes))
            {
                throw new FaultException("No existe el proveedor " + ProviderName);
            }
            return paquetes;
        }

        static string Texto(object valor)
        {
            byte[] bytes = valor as byte[];
            return bytes != null ? Encoding.UTF8.GetString(bytes) : Convert.ToString(valor);
        }
        #endregion

        #region sesion
        string usuario = "";
        string empresa = "";
        #endregion

        #region IAppServer
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            lock (Proveedores)
            {
                if (!Proveedores.ContainsKey(ProviderName))
                {
                    Proveedores[ProviderName] = new List<byte[]>();
                }
                Proveedores[ProviderName].Add((byte[])Delta);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                throw new FaultException("CommandText nulo para " + ProviderName);
            }
            lock (Proveedores)
            {
                IEnumerable<byte[]> paquetes = Proveedor(ProviderName);
                if (Count > 0)
                {
                    paquetes = paquetes.Take(Count);
                }
                RecsOut = paquetes.Count();
                ParamsProveedores[ProviderName] = Params;
                return paquetes.SelectMany(p => p).ToArray();
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            lock (Proveedores)
            {
                Proveedor(ProviderName);
            }
            return ProviderName + "," + string.Join(",", Data.Select(Texto));
        }

        public object AS_GetProviderNames()
        {
            lock (Proveedores)
            {
                return string.Join(",", Proveedores.Keys);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            lock (Proveedores)
            {
                Proveedor(ProviderName);
                object[] parametros;
                ParamsProveedores.TryGetValue(ProviderName, out parametros);
                return string.Join(",", (parametros ?? new object[0]).Select(Texto));
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            lock (Proveedores)
            {
                Proveedor(ProviderName);
            }
            return ProviderName + "," + Texto(Row);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            lock (Proveedores)
            {
                Proveedor(ProviderName);
                ParamsProveedores[ProviderName] = new object[] { CommandText };
            }
            Params = string.Join(",", CommandText, usuario, empresa);
            OwnerData = ProviderName;
        }
        #endregion

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string usuarioLogin = Texto(pDataIN[0]);
            if (usuarioLogin == "")
            {
                pDataOUT = new object[0];
                pStError = "Usuario vacío";
                return 1;
            }
            usuario = usuarioLogin;
            pDataOUT = new object[] { usuario, OperationContext.Current.SessionId };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN.Concat(new object[] { usuario, empresa }).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            if (string.IsNullOrEmpty(pStCodProg))
            {
                throw new FaultException("Código de programa vacío");
            }
            Console.WriteLine("Salida actualizada: " + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)(pStCodUsua + "/" + Texto(p))).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = Texto(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string sentencia = Texto(pDataIN[0]);
            if (sentencia == "")
            {
                pDataOUT = new object[0];
                pStError = "Sentencia SQL vacía";
                return 1;
            }
            // A statement runs with the providers' data locked, as a database holds its tables;
            // WAITFOR DELAY 'hh:mm:ss' keeps them that long.
            lock (Proveedores)
            {
                if (sentencia.StartsWith("WAITFOR DELAY "))
                {
                    Thread.Sleep(TimeSpan.Parse(sentencia.Substring(14).Trim('\'')));
                }
                Console.WriteLine("Sentencia ejecutada: " + sentencia);
            }
            pDataOUT = new object[] { sentencia, usuario };
            pStError = "";
            return 0;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            ServiceHost host = new ServiceHost(typeof(KNmParamServicio));
            host.AddServiceEndpoint(typeof(IKNmParamWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + args[0] + "/IKNmParamWCF");
            host.Open();
            Console.WriteLine("KNmParamServer escuchando en net.tcp://localhost:" + args[0] + "/IKNmParamWCF");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
