using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// Um config.json e uma PPPagSeguro.dll (estado nativo) para todos: os testes rodam um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarleVex.PagamentoLocal.Tests;

static class Ambiente
{
    [ModuleInitializer]
    internal static void Iniciar() =>
        Environment.SetEnvironmentVariable("GARLEVEX_PAGAMENTO_DADOS", Directory.CreateTempSubdirectory("garlevex-testes").FullName);

    public static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }
}
