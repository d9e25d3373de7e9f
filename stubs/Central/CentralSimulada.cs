// Stand-in da central GarleVex (stubs/): só para rodar e testar o agente aqui. Não é a central.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GarleVex.PagamentoLocal.Stubs;

/// <summary>Stand-in da central GarleVex: terminais, pareamento, fila de tarefas e cobranças, tudo em memória.
/// Reiniciar o processo esquece os terminais (o agente registra de novo).</summary>
public sealed class CentralSimulada(int porta)
{
    sealed class Terminal
    {
        public string Token = "", Codigo = "", Nome = "";
        public string? Lojista;
        public bool Vinculado;
        public string? UltimaAprovada;
        public Queue<JsonObject> Fila = new();
    }

    private readonly List<Terminal> _terminais = [];
    private readonly Dictionary<string, JsonObject> _cobrancas = [];
    private readonly HttpListener _servidor = new();

    public async Task Rodar(CancellationToken ct)
    {
        _servidor.Prefixes.Add($"http://localhost:{porta}/");
        _servidor.Start();
        ct.Register(() =>
        {
            try { _servidor.Close(); }
            catch { }
        });
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext c;
            try { c = await _servidor.GetContextAsync(); }
            catch { break; }
            _ = Task.Run(() => Atender(c));
        }
    }

    private async Task Atender(HttpListenerContext c)
    {
        var req = c.Request;
        JsonNode? corpo = null;
        using (var leitor = new StreamReader(req.InputStream))
        {
            var texto = await leitor.ReadToEndAsync();
            if (!string.IsNullOrWhiteSpace(texto)) corpo = JsonNode.Parse(texto);
        }
        int status;
        JsonNode? resposta;
        lock (_terminais) (status, resposta) = Rota(req.HttpMethod, req.Url!.AbsolutePath.Trim('/').Split('/'), req.Headers["Authorization"], corpo);
        var bytes = Encoding.UTF8.GetBytes(resposta?.ToJsonString() ?? "{}");
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        c.Response.ContentLength64 = bytes.Length;
        await c.Response.OutputStream.WriteAsync(bytes);
        c.Response.Close();
    }

    static (int, JsonNode?) Erro(int status, string erro) => (status, new JsonObject { ["erro"] = erro });

    private (int, JsonNode?) Rota(string metodo, string[] r, string? autorizacao, JsonNode? corpo)
    {
        // Rotas sem token: o registro do agente e as do lado da loja.
        switch (metodo, r)
        {
            case ("POST", ["registrar"]):
                var novo = new Terminal { Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), Codigo = NovoCodigo(), Nome = corpo?["nome"]?.GetValue<string>() ?? "" };
                _terminais.Add(novo);
                return (200, new JsonObject { ["token"] = novo.Token, ["codigo"] = novo.Codigo });
            case ("POST", ["parear"]):
                var codigo = corpo?["codigo"]?.GetValue<string>();
                var aParear = _terminais.FirstOrDefault(t => !t.Vinculado && t.Codigo == codigo);
                if (aParear is null) return Erro(404, "Código não encontrado.");
                aParear.Vinculado = true; aParear.Lojista = corpo?["lojista"]?.GetValue<string>();
                return (200, new JsonObject { ["ok"] = true, ["nome"] = aParear.Nome });
            case ("POST", ["cobrancas"]):
                var destino = _terminais.LastOrDefault(t => t.Vinculado);
                if (destino is null) return Erro(409, "Nenhum terminal pareado.");
                var id = Guid.NewGuid().ToString();
                var tarefa = new JsonObject
                {
                    ["id"] = id, ["tipo_pagamento"] = corpo?["tipo_pagamento"]?.GetValue<string>() ?? "credito",
                    ["valor_centavos"] = corpo?["valor_centavos"]?.GetValue<long>() ?? 0, ["parcelas"] = corpo?["parcelas"]?.GetValue<int>() ?? 1,
                    ["referencia"] = id, ["descricao"] = corpo?["descricao"]?.GetValue<string>() ?? "",
                };
                destino.Fila.Enqueue(tarefa);
                var cobranca = (JsonObject)tarefa.DeepClone();
                cobranca["status"] = "pendente";
                _cobrancas[id] = cobranca;
                return (200, new JsonObject { ["id"] = id });
            case ("GET", ["cobrancas", var consulta]):
                return _cobrancas.TryGetValue(consulta, out var vista) ? (200, vista.DeepClone()) : Erro(404, "Cobrança não encontrada.");
        }

        // Rotas do agente: Bearer token.
        var terminal = _terminais.FirstOrDefault(t => autorizacao == "Bearer " + t.Token);
        if (terminal is null) return Erro(401, "Terminal não reconhecido.");
        switch (metodo, r)
        {
            case ("GET", ["estado"]):
                return (200, new JsonObject
                {
                    ["terminal"] = new JsonObject { ["vinculado"] = terminal.Vinculado, ["lojista"] = terminal.Lojista, ["nome"] = terminal.Nome },
                    ["codigo"] = terminal.Vinculado ? null : terminal.Codigo,
                });
            case ("GET", ["proxima"]):
                return (200, new JsonObject { ["tarefa"] = terminal.Fila.TryDequeue(out var t) ? t : null });
            case ("POST", ["cobrancas", var id, "resultado"]) when _cobrancas.TryGetValue(id, out var cobranca):
                foreach (var campo in new[] { "status", "nsu", "codigoAutorizacao", "bandeira", "codigoTransacao", "motivo" })
                    cobranca[campo] = corpo?[campo]?.DeepClone();
                if (cobranca["status"]?.GetValue<string>() == "aprovado") terminal.UltimaAprovada = id;
                return (200, new JsonObject { ["ok"] = true });
            case ("POST", ["cobrancas", var id, "estorno"]) when _cobrancas.TryGetValue(id, out var cobranca):
                cobranca["estorno"] = new JsonObject { ["ok"] = corpo?["ok"]?.DeepClone(), ["motivo"] = corpo?["motivo"]?.DeepClone() };
                return (200, new JsonObject { ["ok"] = true });
            case ("POST", ["ultima", "estornar"]):
                if (terminal.UltimaAprovada is not { } ultima) return Erro(404, "Nenhum pagamento aprovado para estornar.");
                var aprovada = _cobrancas[ultima];
                terminal.Fila.Enqueue(new JsonObject
                {
                    ["id"] = ultima, ["tipo"] = "estorno",
                    ["codigo_transacao"] = aprovada["codigoTransacao"]?.DeepClone(), ["valor_centavos"] = aprovada["valor_centavos"]?.DeepClone(),
                });
                return (200, new JsonObject { ["ok"] = true });
        }
        return Erro(404, "Rota desconhecida.");
    }

    /// <summary>Código de 6 dígitos que nenhum terminal à espera de pareamento usa.</summary>
    private string NovoCodigo()
    {
        string codigo;
        do codigo = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        while (_terminais.Any(t => !t.Vinculado && t.Codigo == codigo));
        return codigo;
    }
}
