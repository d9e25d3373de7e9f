/*
 * Runs the panel on a free port for an agent whose central, at localhost:1, is not needed for
 * these checks, then walks through the page, /estado and the POST actions. Actions need the
 * X-GarleVex header, plus an Origin matching the panel itself if one is sent. The gestor PIN
 * starts unset and can be set through /config; after that it guards changes and refunds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace GarleVex.PagamentoLocal.Tests;

public class PainelTests
{
    [Fact]
    public async Task PainelServeEstadoEAcoesSoComHeaderEPin()
    {
        var cfg = new Config { PortaPainel = Ambiente.PortaLivre() };
        var agente = new Agente(cfg, new Simulador { EsperaMs = 0 }, new Central("http://localhost:1", null));
        using var cts = new CancellationTokenSource();
        var rodando = new Painel(agente, cfg).Rodar(cts.Token);
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{cfg.PortaPainel}") };

        async Task<(HttpStatusCode, string?)> Post(string caminho, object corpo, string? origem = null, bool header = true)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, caminho) { Content = JsonContent.Create(corpo) };
            if (header) req.Headers.Add("X-GarleVex", "1");
            if (origem is not null) req.Headers.Add("Origin", origem);
            var res = await http.SendAsync(req);
            // Every response, including 403 and 404, must carry a JSON body, or JsonNode.Parse
            // throws and the test fails.
            return (res.StatusCode, JsonNode.Parse(await res.Content.ReadAsStringAsync())?["mensagem"]?.GetValue<string>());
        }

        Assert.Contains("<title>GarleVex Pagamento</title>", await http.GetStringAsync("/"));
        var estado = JsonNode.Parse(await http.GetStringAsync("/estado"))!;
        Assert.Equal("Simulador (nada é cobrado)", estado["maquininha"]!.GetValue<string>());
        Assert.False(estado["tem_pin"]!.GetValue<bool>());

        Assert.Equal((HttpStatusCode.OK, "Simulador pronto"), await Post("/testar", new { }));
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/testar", new { }, header: false)).Item1);
        // A foreign Origin is refused even with the header, while the panel's own origin is
        // accepted.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/testar", new { }, "http://outro.example")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await Post("/testar", new { }, $"http://localhost:{cfg.PortaPainel}")).Item1);
        Assert.Equal((HttpStatusCode.OK, "Sem impressora configurada (a maquininha imprime a via dela)."), await Post("/imprimir-teste", new { }));
        Assert.Equal(HttpStatusCode.NotFound, (await Post("/nada", new { })).Item1);

        // Sem PIN: estorno recusado, config aceita e grava o primeiro PIN.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/estornar-ultimo", new { pin = "" })).Item1);
        // The port is expected back trimmed and upper-cased, the PIN stored only as Painel.Hash,
        // and the change saved to disk.
        Assert.Equal(HttpStatusCode.OK, (await Post("/config", new { porta_com = " com7 ", modo = "plugpag", novo_pin = "1234" })).Item1);
        Assert.Equal(("COM7", "plugpag", Painel.Hash("1234")), (cfg.PortaCom, cfg.Modo, cfg.PinGestorHash));
        Assert.Equal("COM7", Config.Carregar().PortaCom);

        // A wrong PIN rejects the whole request, so Modo stays plugpag.
        Assert.Equal((HttpStatusCode.Forbidden, "PIN do gestor errado."), await Post("/config", new { pin = "9999", modo = "simulador" }));
        Assert.Equal("plugpag", cfg.Modo);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/estornar-ultimo", new { pin = "9999" })).Item1);
        // With the right PIN, novo_pin replaces the stored hash.
        Assert.Equal(HttpStatusCode.OK, (await Post("/config", new { pin = "1234", novo_pin = "5678" })).Item1);
        Assert.Equal(Painel.Hash("5678"), cfg.PinGestorHash);

        cts.Cancel();
        await rodando;
    }
}
