using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KNmParamBD.Tests
{
    /// <summary>
    /// Runs the stand-in application server as its own mono process on a free loopback port and
    /// keeps the lines it prints.
    /// </summary>
    public class ServidorPrueba : IDisposable
    {
        public readonly string Puerto;
        public readonly List<string> Lineas = new List<string>();
        Process proceso;

        public ServidorPrueba()
        {
            // Port 0 lets the system pick a free port. The listener stops at once so the server
            // can bind it.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            Iniciar();
        }

        public void Iniciar()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KNmParamServer.exe");
            proceso = new Process { StartInfo = new ProcessStartInfo("mono", exe + " " + Puerto) { UseShellExecute = false, RedirectStandardOutput = true } };
            proceso.OutputDataReceived += (s, e) => { lock (Lineas) { if (e.Data != null) Lineas.Add(e.Data); } };
            // Iniciar returns after the new process prints its first line, the listening message,
            // or when Esperar gives up.
            int antes = Lineas.Count;
            proceso.Start();
            proceso.BeginOutputReadLine();
            Esperar(() => Lineas.Count > antes);
        }

        /// <summary>
        /// Checks every 50 ms, up to 200 times (about ten seconds), and returns false if the
        /// condition never holds.
        /// </summary>
        public bool Esperar(Func<bool> condicion)
        {
            for (int i = 0; i < 200; i++)
            {
                lock (Lineas) { if (condicion()) return true; }
                Thread.Sleep(50);
            }
            return false;
        }

        public void Detener()
        {
            proceso.Kill();
            proceso.WaitForExit();
        }

        public void Dispose()
        {
            proceso.Kill();
        }
    }
}
