/*
 * Starts the agent: loads the configuration, picks a terminal implementation from Modo, and then
 * either runs a one-shot terminal check or runs the agent loop and the panel together until
 * Ctrl+C.
 */
using System.Text.Json.Nodes;
using GarleVex.PagamentoLocal;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        var cfg = Config.Carregar();
        var envCentral = Environment.GetEnvironmentVariable("GARLEVEX_CENTRAL");
        // A non-empty GARLEVEX_CENTRAL takes precedence over config.json, and a later Salvar
        // writes the override into the file.
        if (envCentral is { Length: > 0 }) cfg.Central = envCentral;

        // A missing or unrecognised Modo uses the simulator.
        IMaquininha maq = cfg.Modo switch
        {
            "plugpag" => new PlugPagWindows(cfg.PortaCom),
            "tef-simulado" => new AdaptadorTef(new TefClienteSimulado()),
            _ => new Simulador(),
        };

        // The diagnostic only connects to the terminal and prints; the exit code is 0 on success
        // and 1 otherwise.
        if (args.Contains("--diagnostico"))
        {
            Console.WriteLine($"GarleVex Pagamento Local {Versao.Atual} · modo {cfg.Modo} · {maq.Nome}");
            var (ok, msg) = maq.Conectar();
            Console.WriteLine((ok ? "OK  " : "ERRO ") + msg);
            Console.WriteLine("Configuração: " + Config.Pasta);
            return ok ? 0 : 1;
        }

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive so the token can stop both tasks and Main
        // returns normally.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        // The saved token is read once here; Central keeps its own copy afterwards.
        var central = new Central(cfg.Central, cfg.Token);
        var agente = new Agente(cfg, maq, central);
        var painel = new Painel(agente, cfg);
        Console.WriteLine($"GarleVex Pagamento Local {Versao.Atual} · {maq.Nome} · painel http://localhost:{cfg.PortaPainel}");
        // Main finishes only when both the agent loop and the panel have stopped.
        await Task.WhenAll(agente.Rodar(cts.Token), painel.Rodar(cts.Token));
        return 0;
    }
}
