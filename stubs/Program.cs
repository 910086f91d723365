// Stand-ins for what this library talks to and that can't run here: the POS's SQL Server (ServidorTds, TDS on
// 127.0.0.1:1433 handing every statement to PostgreSQL) and the SEFAZ Bloco X reception web service (Sefaz, HTTP
// on 127.0.0.1:8090). Settings, from the environment: TDS_PORT, SEFAZ_PORT, PG_HOST, PG_PORT.
using System.Net;
using System.Net.Sockets;

namespace Beltaro.BlocoX.Stubs
{
    static class Program
    {
        static string Config(string nome, string padrao)
        {
            return Environment.GetEnvironmentVariable(nome) ?? padrao;
        }

        static void Main()
        {
            string pg = "Host=" + Config("PG_HOST", "127.0.0.1") + ";Port=" + Config("PG_PORT", "5432") + ";Pooling=false";
            Task.Run(() => new Sefaz().Atender(int.Parse(Config("SEFAZ_PORT", "8090"))));
            TcpListener tds = new TcpListener(IPAddress.Loopback, int.Parse(Config("TDS_PORT", "1433")));
            tds.Start();
            Console.WriteLine("SQL Server stand-in on " + tds.LocalEndpoint);
            while (true)
            {
                TcpClient cliente = tds.AcceptTcpClient();
                new Thread(new SessaoTds(cliente, pg).Atender).Start();
            }
        }
    }
}
