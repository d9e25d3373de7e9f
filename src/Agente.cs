/*
 * Runs a polling loop that asks the central service for one task per turn and carries it out on
 * the card terminal. Rodar connects to the terminal once, then calls Passo repeatedly until
 * cancelled. Passo registers when Central holds no token, shows the pairing code while the
 * terminal is unlinked, and otherwise fetches the next task and hands it to Executar. Executar
 * runs either a refund or a charge, reports the outcome back through Central, and may print the
 * customer copy. The public status strings and Historico are updated as the loop runs.
 */
using System.Text.Json.Nodes;

namespace GarleVex.PagamentoLocal;

/// <summary>Laço do agente: registra, pareia, pergunta por cobranças, joga na maquininha e devolve o
/// resultado.</summary>
public sealed class Agente
{
    private readonly Config _cfg;
    private readonly IMaquininha _maquininha;
    private readonly Central _central;
    // Escreve o comprovante ESC/POS no dispositivo. Quando null usa Comprovante.Imprimir (spooler).
    private readonly Func<string, string, (bool ok, string msg)> _imprimir;

    /// <summary>
    /// Pause after a normal turn; a turn that fails with an unexpected exception waits 10 seconds
    /// instead.
    /// </summary>
    public TimeSpan Intervalo { get; init; } = TimeSpan.FromSeconds(2);
    public string Situacao { get; private set; } = "iniciando";
    public string? Codigo { get; private set; }
    public string? Loja { get; private set; }
    public string Etapa { get; private set; } = "";
    public string? Ultima { get; private set; }
    public string Conexao { get; private set; } = "";
    /// <summary>A maquininha em uso.</summary>
    public IMaquininha Maquininha => _maquininha;
    public List<string> Historico { get; } = [];

    public Agente(Config cfg, IMaquininha m, Central central, Func<string, string, (bool ok, string msg)>? imprimir = null)
    {
        _cfg = cfg; _maquininha = m; _central = central;
        _imprimir = imprimir ?? Comprovante.Imprimir;
    }

    /// <summary>
    /// Splits integer cents into reais and a two-digit remainder: 12345 gives "R$ 123,45".
    /// </summary>
    static string Reais(long c) => $"R$ {c / 100},{c % 100:00}";

    void Anotar(string s)
    {
        // Entries go in at index 0, so the newest comes first, and the list is capped at 50 by
        // dropping the oldest. The lock is on the public list itself, so other code must lock the
        // same object to read it consistently.
        lock (Historico) { Historico.Insert(0, $"{DateTime.Now:HH:mm:ss} {s}"); if (Historico.Count > 50) Historico.RemoveAt(50); }
    }

    public async Task Rodar(CancellationToken ct)
    {
        // A failed connection is only recorded in Conexao and the history; the loop still starts.
        Conexao = _maquininha.Conectar().msg;
        Anotar(Conexao);
        while (!ct.IsCancellationRequested)
        {
            try { await Passo(ct); }
            catch (ErroCentral e) when (e.Status == 401)
            {
                Anotar("Terminal não reconhecido pela central: registrando de novo.");
                _cfg.Token = null; _cfg.Salvar(); Situacao = "registrando";
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { Situacao = "sem central"; Etapa = "Sem conexão com a GarleVex: tentando de novo…"; Anotar(e.Message); await Task.Delay(TimeSpan.FromSeconds(10), ct).ContinueWith(_ => { }); continue; }
            await Task.Delay(Intervalo, ct).ContinueWith(_ => { });
        }
    }

    /// <summary>O que a tarefa faz a cada volta (à mão nos testes).</summary>
    public async Task Passo(CancellationToken ct)
    {
        // A registration turn stores the token through Config.Token, which sets TokenCifrado, then
        // returns without polling, so the pairing code is shown first.
        if (!_central.TemToken)
        {
            var r = await _central.Registrar(_maquininha, Environment.MachineName, ct);
            _cfg.Token = r.token; _cfg.Salvar();
            Codigo = r.codigo; Situacao = "aguardando pareamento";
            Anotar("Registrado. Código para parear: " + r.codigo);
            return;
        }
        var est = await _central.Estado(ct);
        if (!est.vinculado) { Codigo = est.codigo; Situacao = "aguardando pareamento"; Etapa = "Digite o código " + est.codigo + " no sistema (Maquininha → Parear)"; return; }
        Codigo = null; Loja = est.lojista; Situacao = _maquininha.EhSimulador ? "pronto (SIMULADOR)" : "pronto";
        // Only an empty Etapa or text left over from pairing or from the offline message is
        // replaced by the idle text; any other value is kept.
        if (string.IsNullOrEmpty(Etapa) || Etapa.StartsWith("Digite") || Etapa.StartsWith("Sem conexão")) Etapa = "Aguardando pagamento";
        var t = await _central.Proxima(ct);
        // No task: the turn ends and Rodar waits Intervalo before asking again.
        if (t is null) return;
        await Executar(t, ct);
    }

    /// <summary>Roda uma tarefa (à mão nos testes).</summary>
    public async Task Executar(JsonNode t, CancellationToken ct)
    {
        // The id must be present; a missing id throws and the turn ends in Rodar's generic
        // handler.
        var id = t["id"]!.GetValue<string>();
        if (t["tipo"]?.GetValue<string>() == "estorno")
        {
            Situacao = "estornando"; Anotar($"Estorno pedido ({id[..8]})");
            // The transaction code may be null; the callback writes the terminal's progress text
            // into Etapa.
            var est = _maquininha.Estornar(t["codigo_transacao"]?.GetValue<string>(), e => Etapa = e);
            // The refund outcome is reported to the central whether it succeeded or not.
            await _central.Estorno(id, est.ok, est.erro, ct);
            Ultima = est.ok ? "Estorno feito (" + Reais(t["valor_centavos"]!.GetValue<long>()) + ")" : "Estorno não feito: " + est.erro;
            Anotar(Ultima); Etapa = "Aguardando pagamento";
            return;
        }
        // A missing or unrecognised tipo_pagamento falls back to Pix.
        var tipo = t["tipo_pagamento"]?.GetValue<string>() switch
        {
            "credito" => TipoPagamento.Credito, "debito" => TipoPagamento.Debito,
            "voucher" => TipoPagamento.Voucher, _ => TipoPagamento.Pix,
        };
        // valor_centavos is required; parcelas defaults to 1 and referencia to the task id.
        var p = new Pedido(id, t["valor_centavos"]!.GetValue<long>(), tipo,
            t["parcelas"]?.GetValue<int>() ?? 1, t["referencia"]?.GetValue<string>() ?? id, t["descricao"]?.GetValue<string>());
        // Example: 15000 cents, credit, 3 parcelas logs "Cobrança R$ 150,00 (Credito 3x)"; a
        // single instalment adds no suffix.
        Situacao = "cobrando"; Anotar($"Cobrança {Reais(p.ValorCentavos)} ({tipo}{(p.Parcelas > 1 ? $" {p.Parcelas}x" : "")})");
        Resultado r;
        // An exception from the terminal becomes a declined result marked incerto, so the
        // central still gets an answer.
        try { r = _maquininha.Cobrar(p, e => Etapa = e); }
        catch (Exception e) { r = Resultado.Recusado("Falha na maquininha: " + e.Message, incerto: true); }
        // The result goes to the central before printing, so a printer problem cannot change what
        // the central records.
        await _central.Resultado(id, r, ct);
        Ultima = r.Aprovado ? $"APROVADO {Reais(p.ValorCentavos)} · {r.Bandeira} · NSU {r.Nsu}"
                            : "NÃO APROVADO: " + r.Motivo;
        Anotar(Ultima);
        // Only approved charges are printed, and only when a printer name is configured.
        if (r.Aprovado && !string.IsNullOrWhiteSpace(_cfg.Impressora))
        {
            var imp = _imprimir(_cfg.Impressora, Comprovante.Texto(p, r, _cfg.NomeLoja, _maquininha.EhSimulador));
            Anotar(imp.msg);
        }
        Etapa = "Aguardando pagamento";
    }

    /// <summary>Botão do painel: pede à central o estorno da última cobrança.</summary>
    public async Task<string> PedirEstornoUltimo(CancellationToken ct)
    {
        // Errors come back as the returned text instead of being thrown.
        try { await _central.EstornarUltima(ct); return "Estorno pedido: confirme na maquininha a venda a estornar."; }
        catch (Exception e) { return e.Message; }
    }
}
