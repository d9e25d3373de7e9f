/*
 * Wraps the central service's HTTP API in one client that holds the bearer token. Each call goes
 * through Chamar, which sends an optional JSON body, parses the reply as JSON and throws
 * ErroCentral carrying the HTTP status for any non-success code; transport errors surface as
 * HttpClient's own exceptions. Registrar sets the token that later calls send, and a 401 clears
 * it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Runtime.InteropServices;

namespace GarleVex.PagamentoLocal;

/// <summary>Fala com a GarleVex; falhas de rede caem no ciclo do Agente. Lança ErroCentral se recusar.</summary>
public sealed class Central
{
    private readonly HttpClient _http;
    private readonly string _base;
    private string? _token;

    public Central(string baseUrl, string? token, HttpMessageHandler? handler = null)
    {
        // Dropping a trailing slash lets paths that start with "/" be appended directly.
        _base = baseUrl.TrimEnd('/');
        _http = handler is null ? new() : new(handler);
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("RennoRo", Versao.Atual));
        _token = token;
    }

    public bool TemToken => !string.IsNullOrEmpty(_token);

    private async Task<JsonNode> Chamar(HttpMethod m, string caminho, object? corpo = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(m, _base + caminho);
        if (_token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (corpo is not null) req.Content = JsonContent.Create(corpo);
        using var res = await _http.SendAsync(req, ct);
        var raw = await res.Content.ReadAsStringAsync(ct);
        // An empty body becomes an empty object; a body that is not JSON makes Parse throw before
        // the status is checked.
        var json = (string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw)) ?? new JsonObject();
        // A 401 forgets the token, so the agent's next turn registers again.
        if ((int)res.StatusCode == 401) _token = null;
        if (!res.IsSuccessStatusCode)
            throw new ErroCentral((int)res.StatusCode, json["erro"]?.GetValue<string>() ?? $"Central respondeu {(int)res.StatusCode}");
        return json;
    }

    /// <summary>Registra o computador; devolve o token e o código para montar o QR no painel.</summary>
    public async Task<(string token, string codigo)> Registrar(IMaquininha m, string serial, CancellationToken ct = default)
    {
        // Payment types are sent by their wire names; any type other than the three listed goes as
        // "pix".
        var tipos = m.Tipos.Select(t => t switch
        {
            TipoPagamento.Credito => "credito",
            TipoPagamento.Debito => "debito",
            TipoPagamento.Voucher => "voucher",
            _ => "pix",
        }).ToArray();
        // The terminal label and the sistema value depend on whether the terminal is the TEF
        // adapter and whether it is a simulator.
        var tef = m is AdaptadorTef;
        var modo = tef
            ? (m.EhSimulador ? "Windows · TEF simulado" : "Windows · " + m.Nome)
            : (m.EhSimulador ? "Windows · Simulador" : "Windows · Moderninha Bluetooth (PlugPag)");
        var json = await Chamar(HttpMethod.Post, "/registrar", new
        {
            nome = modo, serial, versao = Versao.Atual, simulador = m.EhSimulador,
            sistema = tef ? "windows_tef" : "windows_bt",
            capabilities = new { pagamento = tipos, parcelasMax = m.ParcelasMax },
        }, ct);
        // The reply must contain a token; it is kept here so every following call is
        // authenticated.
        _token = json["token"]!.GetValue<string>();
        // A missing code becomes an empty string.
        return (_token, json["codigo"]?.GetValue<string>() ?? "");
    }

    /// <summary>Ainda não vinculado: devolve o código para parear.</summary>
    public async Task<(bool vinculado, string? codigo, string? lojista, string? nome)> Estado(CancellationToken ct = default)
    {
        var j = await Chamar(HttpMethod.Get, "/estado", null, ct);
        // vinculado is true only when the field exists and is true; a missing terminal object
        // counts as unlinked.
        return (j["terminal"]?["vinculado"]?.GetValue<bool>() == true,
                j["codigo"]?.GetValue<string>(), j["terminal"]?["lojista"]?.GetValue<string>(), j["terminal"]?["nome"]?.GetValue<string>());
    }

    public async Task<JsonNode?> Proxima(CancellationToken ct = default)
    {
        var j = await Chamar(HttpMethod.Get, "/proxima", null, ct);
        // Null when the reply has no task, which Passo treats as nothing to do.
        return j["tarefa"];
    }

    public Task Resultado(string id, Resultado r, CancellationToken ct = default) =>
        Chamar(HttpMethod.Post, $"/cobrancas/{Uri.EscapeDataString(id)}/resultado", new
        {
            status = r.Aprovado ? "aprovado" : "recusado", nsu = r.Nsu, codigoAutorizacao = r.Autorizacao,
            bandeira = r.Bandeira, codigoTransacao = r.CodigoTransacao, motivo = r.Motivo,
        }, ct);

    public Task Estorno(string id, bool ok, string? motivo, CancellationToken ct = default) =>
        Chamar(HttpMethod.Post, $"/cobrancas/{Uri.EscapeDataString(id)}/estorno", new { ok, motivo }, ct);

    public Task EstornarUltima(CancellationToken ct = default) =>
        Chamar(HttpMethod.Post, "/ultima/estornar", new { }, ct);
}

/// <summary>A central respondeu com erro (código HTTP em Status).</summary>
public sealed class ErroCentral : Exception
{
    public ErroCentral(int status, string mensagem) : base(mensagem) { Status = status; }

    public int Status { get; }
}
