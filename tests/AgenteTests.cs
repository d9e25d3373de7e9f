/*
 * Drives the agent against a CentralSimulada running in this process on a free loopback port, with
 * one fresh central per test. Loja acts as the shop over HTTP. Pareado and Cobrar chain the calls
 * a test needs. The agent moves only through explicit Passo calls, so each step's effect can be
 * checked; the last test instead runs the agent's own loop.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GarleVex.PagamentoLocal.Stubs;

namespace GarleVex.PagamentoLocal.Tests;

/// <summary>O agente contra o stand-in da central (stubs/Central), rodando neste processo.</summary>
public sealed class AgenteTests : IDisposable
{
    readonly int _porta = Ambiente.PortaLivre();
    readonly HttpClient _loja = new();
    /// <summary>
    /// Not readonly: LigarCentral replaces it on a restart, and Dispose cancels whichever instance
    /// is current.
    /// </summary>
    CancellationTokenSource _central = new();

    public AgenteTests() => LigarCentral();

    public void Dispose() => _central.Cancel();

    string Url => $"http://localhost:{_porta}";

    void LigarCentral()
    {
        _central = new();
        // Not awaited: Rodar starts the listener before its first await, so the port already
        // answers when this returns. Cancelling the token closes the listener.
        _ = new CentralSimulada(_porta).Rodar(_central.Token);
    }

    async Task<JsonNode> Loja(string caminho, object? corpo = null)
    {
        var res = corpo is null ? await _loja.GetAsync(Url + caminho) : await _loja.PostAsJsonAsync(Url + caminho, corpo);
        // A 404 or 409 from the central fails the test here.
        res.EnsureSuccessStatusCode();
        return JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
    }

    /// <summary>
    /// Order matters: the first Passo registers and gets the code, the shop pairs with that code,
    /// and only the second Passo can see the pairing.
    /// </summary>
    async Task<Agente> Pareado(IMaquininha m, Config cfg, Func<string, string, (bool ok, string msg)>? imprimir = null)
    {
        var a = new Agente(cfg, m, new Central(Url, cfg.Token), imprimir);
        await a.Passo(default);
        await Loja("/parear", new { codigo = a.Codigo, lojista = "Loja Teste" });
        await a.Passo(default);
        return a;
    }

    async Task<JsonNode> Cobrar(Agente a, long centavos)
    {
        // The central queues the charge for the last paired terminal, here the only one. One Passo
        // must therefore take it and post the result that the GET reads back.
        var id = (await Loja("/cobrancas", new { valor_centavos = centavos, tipo_pagamento = "credito", parcelas = 2, descricao = "teste" }))["id"]!.GetValue<string>();
        await a.Passo(default);
        return await Loja("/cobrancas/" + id);
    }

    [Fact]
    public async Task RegistraMostraOCodigoEPareia()
    {
        var cfg = new Config();
        var a = new Agente(cfg, new Simulador { EsperaMs = 0 }, new Central(Url, null));

        await a.Passo(default);

        Assert.Equal("aguardando pareamento", a.Situacao);
        Assert.Matches("^[0-9]{6}$", a.Codigo);
        Assert.Equal(a.Codigo, new Painel(a, cfg).Estado()["codigo"]!.GetValue<string>());
        Assert.NotNull(cfg.Token);
        // The token must be persisted as well, since a fresh Config.Carregar has to return it.
        Assert.Equal(cfg.Token, Config.Carregar().Token);

        await Loja("/parear", new { codigo = a.Codigo, lojista = "Loja Teste" });
        await a.Passo(default);

        Assert.Equal(("pronto (SIMULADOR)", "Loja Teste", null), (a.Situacao, a.Loja, a.Codigo));
        Assert.Equal("Aguardando pagamento", a.Etapa);
    }

    [Theory]
    [InlineData("simulador")]
    [InlineData("tef-simulado")]
    public async Task CobrancaVoltaParaACentralEOAprovadoImprime(string modo)
    {
        IMaquininha m = modo == "simulador" ? new Simulador { EsperaMs = 0 } : new AdaptadorTef(new TefClienteSimulado { EsperaMs = 0 });
        var impressos = new List<(string impressora, string texto)>();
        // The print callback records each call and reports failure. That message is expected in
        // the first history entry, after its first nine characters.
        var a = await Pareado(m, new Config { Impressora = "Termica", NomeLoja = "Loja Teste" }, (i, t) => { impressos.Add((i, t)); return (false, "Impressão só no Windows."); });

        var aprovada = await Cobrar(a, 1990);
        Assert.Equal("aprovado", aprovada["status"]!.GetValue<string>());
        Assert.False(string.IsNullOrEmpty(aprovada["nsu"]?.GetValue<string>()));
        Assert.StartsWith(modo == "simulador" ? "SIM-" : "TEF-", aprovada["codigoTransacao"]!.GetValue<string>());
        var (impressora, texto) = Assert.Single(impressos);
        Assert.Equal("Termica", impressora);
        Assert.Contains("CREDITO 2x", texto);
        Assert.Equal("Impressão só no Windows.", a.Historico[0][9..]);

        // 1013 cents is expected to be declined, and the single-item check below shows it printed
        // nothing.
        var recusada = await Cobrar(a, 1013);
        Assert.Equal("recusado", recusada["status"]!.GetValue<string>());
        Assert.Contains("SALDO INSUFICIENTE", recusada["motivo"]!.GetValue<string>());
        Assert.Single(impressos);
    }

    [Fact]
    public async Task EstornoPeloPainelChegaNaCentral()
    {
        var cfg = new Config { PortaPainel = Ambiente.PortaLivre(), PinGestorHash = Painel.Hash("1234") };
        var a = await Pareado(new Simulador { EsperaMs = 0 }, cfg);
        var id = (await Cobrar(a, 1990))["id"]!.GetValue<string>();
        using var cts = new CancellationTokenSource();
        var painel = new Painel(a, cfg).Rodar(cts.Token);

        var req = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:{cfg.PortaPainel}/estornar-ultimo") { Content = JsonContent.Create(new { pin = "1234" }) };
        req.Headers.Add("X-GarleVex", "1");
        (await _loja.SendAsync(req)).EnsureSuccessStatusCode();
        // The refund is only checked after one more Passo: the panel's request is expected to be
        // carried out on the agent's next step.
        await a.Passo(default);

        Assert.True((await Loja("/cobrancas/" + id))["estorno"]!["ok"]!.GetValue<bool>());
        Assert.Equal("Estorno feito (R$ 19,90)", a.Ultima);
        cts.Cancel();
        await painel;
    }

    [Fact]
    public async Task CentralQueEsqueceOTerminalFazRegistrarDeNovo()
    {
        var a = await Pareado(new Simulador { EsperaMs = 0 }, new Config());
        var tokenAntigo = Config.Carregar().Token;

        // The restarted central has an empty terminal list, so the old token matches nothing and
        // the central answers 401.
        _central.Cancel();
        LigarCentral();

        Assert.Equal(401, (await Assert.ThrowsAsync<ErroCentral>(() => a.Passo(default))).Status);
        await a.Passo(default);

        Assert.Equal("aguardando pareamento", a.Situacao);
        Assert.Matches("^[0-9]{6}$", a.Codigo);
        Assert.NotEqual(tokenAntigo, Config.Carregar().Token);
    }

    [Fact]
    public async Task SemCentralOPainelAvisaEOAgenteVolta()
    {
        _central.Cancel();
        // The 100 ms interval keeps retries quick. The 60 s token bounds both wait loops, whose
        // Task.Delay throws once it expires.
        var a = new Agente(new Config(), new Simulador { EsperaMs = 0 }, new Central(Url, null)) { Intervalo = TimeSpan.FromMilliseconds(100) };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var rodando = a.Rodar(cts.Token);

        while (a.Situacao != "sem central") await Task.Delay(50, cts.Token);
        Assert.StartsWith("Sem conexão", a.Etapa);
        LigarCentral();
        while (a.Situacao != "aguardando pareamento") await Task.Delay(100, cts.Token);

        Assert.NotNull(a.Codigo);
        cts.Cancel();
        // Awaiting it makes the test fail if Rodar throws when cancelled.
        await rodando;
    }
}
