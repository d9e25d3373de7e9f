// Stand-in da central GarleVex (stubs/): só para rodar e testar o agente aqui. Não é a central.
using GarleVex.PagamentoLocal.Stubs;

var porta = args.Length > 0 ? int.Parse(args[0]) : 47900;
using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
Console.WriteLine($"Central GarleVex (stand-in) em http://localhost:{porta}/");
await new CentralSimulada(porta).Rodar(cts.Token);
