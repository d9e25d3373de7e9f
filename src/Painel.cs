/*
 * Runs a small local web panel on localhost at the configured port, for viewing the payment
 * agent's status and acting on it. GET / returns the embedded page, and GET /estado returns a JSON
 * snapshot built from Agente and Config, which the page polls. Every other request must pass a
 * header and origin check. After that, the path decides whether to test the card machine, print a
 * test receipt, change and save the shared Config, or reverse the last payment. Rodar accepts
 * requests in a loop and hands each one to Atender on its own task, until the token stops the
 * listener.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleVex.PagamentoLocal;

/// <summary>Painel de status em http://localhost na porta configurada (PortaPainel).
/// Todo POST de escrita exige o header X-GarleVex:1 (anti-CSRF): página de fora não consegue mandar header customizado sem CORS.</summary>
public sealed class Painel
{
    /// <summary>
    /// The page script polls /estado every 2000 ms. It fills the config inputs only on the first
    /// successful poll (preenchido), so later polls don't overwrite what the manager is typing. It
    /// replaces '&lt;' in history entries before they go into innerHTML. Its post helper sends the
    /// X-GarleVex header that Atender requires.
    /// </summary>
    private const string Html = """
        <!doctype html><html lang="pt-BR"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>GarleVex Pagamento</title><link rel="icon" href="data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 64 64'%3E%3Crect width='64' height='64' rx='16' fill='%230F6E51'/%3E%3Cpath d='M32 10C33.6 24 40 30.4 54 32 40 33.6 33.6 40 32 54 30.4 40 24 33.6 10 32 24 30.4 30.4 24 32 10Z' fill='%23fff'/%3E%3Ccircle cx='32' cy='32' r='4.2' fill='%237EE2B8'/%3E%3C/svg%3E">
        <style>body{font-family:Segoe UI,Arial,sans-serif;margin:0;background:#F5F8FC;color:#0F2D4A}main{max-width:760px;margin:auto;padding:20px}h1{font-size:22px;margin:0}
        .c{background:#fff;border:1px solid #E2E8F0;border-radius:16px;padding:16px;margin-top:14px}.cod{font-size:44px;font-weight:900;letter-spacing:6px;color:#0F6E51}
        .sit{display:inline-block;border-radius:99px;padding:4px 12px;font-weight:700;background:#E8F6F0;color:#0F6E51}.sim{background:#FEF3C7;color:#92400E}
        label{display:block;font-size:13px;font-weight:600;margin-top:8px}input,select{width:100%;box-sizing:border-box;min-height:44px;border:1px solid #CBD5E1;border-radius:10px;padding:0 10px;font-size:16px}
        button{min-height:48px;border:0;border-radius:12px;padding:0 16px;font-weight:800;font-size:15px;margin:6px 6px 0 0;cursor:pointer}.p{background:#0F6E51;color:#fff}.s{background:#fff;border:1px solid #CBD5E1}
        #msg{font-weight:700;margin-top:10px}small{color:#64748B}ul{padding-left:18px;font-size:13px}</style></head><body><main>
        <h1>GarleVex Pagamento <small id="v"></small></h1><p><small>Maquininha PagBank por Bluetooth neste computador. Os dados do cartão ficam na maquininha: o sistema recebe só o resultado.</small></p>
        <div class="c"><span class="sit" id="sit">…</span> <span id="etapa"></span><div id="codbox" hidden><p>Código para parear no sistema (Maquininha → Parear):</p><div class="cod" id="cod"></div></div>
        <p id="loja"></p><p><b>Maquininha:</b> <span id="maq"></span><br><small id="con"></small></p><p><b>Última:</b> <span id="ult">—</span></p>
        <button class="s" onclick="acao('/testar')">Testar maquininha</button><button class="s" onclick="acao('/imprimir-teste')">Imprimir teste</button>
        <button class="s" onclick="estornar()">Estornar último pagamento</button><div id="msg" role="status"></div></div>
        <details class="c"><summary><b>Configurar</b> (gestor)</summary>
        <label>Modo<select id="modo"><option value="simulador">Simulador (nada é cobrado)</option><option value="plugpag">PagBank PlugPag (cobra de verdade)</option></select></label>
        <label>Porta COM da maquininha (Bluetooth)<input id="porta_com" placeholder="COM5"></label>
        <label>Impressora do totem para a via do cliente (vazio = não imprime)<input id="impressora"></label>
        <label>Nome da loja no comprovante<input id="nome_loja"></label>
        <label>PIN do gestor atual<input id="pin" type="password" inputmode="numeric"></label><label>Novo PIN do gestor (opcional, 4+ números)<input id="novo_pin" type="password" inputmode="numeric"></label>
        <button class="p" onclick="salvar()">Salvar</button></details>
        <details class="c"><summary><b>Histórico</b></summary><ul id="hist"></ul></details></main>
        <script>
        const $=id=>document.getElementById(id);let preenchido=false;
        async function post(u,b){const r=await fetch(u,{method:'POST',headers:{'X-GarleVex':'1','Content-Type':'application/json'},body:JSON.stringify(b||{})});const j=await r.json().catch(()=>({}));$('msg').textContent=j.mensagem||(r.ok?'Feito.':'Não foi possível.');}
        function acao(u){post(u)}
        function estornar(){const pin=prompt('PIN do gestor para estornar o último pagamento:');if(pin)post('/estornar-ultimo',{pin})}
        function salvar(){post('/config',{modo:$('modo').value,porta_com:$('porta_com').value,impressora:$('impressora').value,nome_loja:$('nome_loja').value,pin:$('pin').value,novo_pin:$('novo_pin').value})}
        async function atualizar(){try{const e=await (await fetch('/estado')).json();$('v').textContent='v'+e.versao;$('sit').textContent=e.situacao;$('sit').className='sit'+(e.simulador?' sim':'');
        $('etapa').textContent=e.etapa||'';$('codbox').hidden=!e.codigo;$('cod').textContent=e.codigo||'';$('loja').textContent=e.loja?'Pareado com: '+e.loja:'';$('maq').textContent=e.maquininha;$('con').textContent=e.conexao||'';$('ult').textContent=e.ultima||'—';
        $('hist').innerHTML=(e.historico||[]).map(h=>'<li>'+h.replace(/</g,'&lt;')+'</li>').join('');
        if(!preenchido){preenchido=true;$('modo').value=e.modo;$('porta_com').value=e.porta_com;$('impressora').value=e.impressora;$('nome_loja').value=e.nome_loja;}}catch{$('sit').textContent='parado'}}
        atualizar();setInterval(atualizar,2000);
        </script></body></html>
        """;

    private readonly Agente _agente;
    private readonly Config _cfg;
    /// <summary>
    /// The listener is created here but gets its prefix in the constructor, and it is started only
    /// in Rodar.
    /// </summary>
    private readonly HttpListener _servidor = new();

    public Painel(Agente a, Config cfg)
    {
        _agente = a;
        _cfg = cfg;
        _servidor.Prefixes.Add($"http://localhost:{cfg.PortaPainel}/");
    }

    /// <summary>
    /// Builds the UTF-8 bytes of a fixed prefix plus the PIN, hashes them with SHA-256 and returns
    /// uppercase hex of 64 characters. /config and /estornar-ultimo compare this result with
    /// PinGestorHash by plain string equality.
    /// </summary>
    public static string Hash(string pin) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("garlevex-pagamento:" + pin)));

    public async Task Rodar(CancellationToken ct)
    {
        _servidor.Start();
        // Stopping the listener on cancellation makes the pending GetContextAsync throw, and that
        // exception is what ends the loop below.
        ct.Register(() =>
        {
            try { _servidor.Stop(); }
            catch { }
        });

        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext c;
            try { c = await _servidor.GetContextAsync(); }
            catch { break; }
            // Atender is not awaited, so slow requests such as a reversal don't block new ones.
            // Atender catches its own exceptions.
            _ = Task.Run(() => Atender(c, ct));
        }
    }

    /// <summary>
    /// The keys match the fields the page script reads. tem_pin reports only whether a PIN hash
    /// exists, never the hash itself. historico holds the first 15 entries in Historico's own
    /// order.
    /// </summary>
    public JsonObject Estado()
    {
        return new JsonObject
        {
            ["versao"] = Versao.Atual,
            ["situacao"] = _agente.Situacao,
            ["codigo"] = _agente.Codigo,
            ["loja"] = _agente.Loja,
            ["etapa"] = _agente.Etapa,
            ["conexao"] = _agente.Conexao,
            ["maquininha"] = _agente.Maquininha.Nome,
            ["simulador"] = _agente.Maquininha.EhSimulador,
            ["ultima"] = _agente.Ultima,
            ["modo"] = _cfg.Modo,
            ["porta_com"] = _cfg.PortaCom,
            ["impressora"] = _cfg.Impressora,
            ["nome_loja"] = _cfg.NomeLoja,
            ["tem_pin"] = !string.IsNullOrEmpty(_cfg.PinGestorHash),
            ["historico"] = new JsonArray(_agente.Historico.Take(15).Select(x => JsonValue.Create(x)).ToArray())
        };
    }

    /// <summary>
    /// GET / and GET /estado are answered before the guard, so they need no header. Any other
    /// request, including a GET to an unknown path, fails the guard with 403. Only a POST that
    /// passes the guard can reach the 404 branch.
    /// </summary>
    private async Task Atender(HttpListenerContext c, CancellationToken ct)
    {
        var req = c.Request;
        var res = c.Response;
        try
        {
            if (req.HttpMethod == "GET" && req.Url!.AbsolutePath == "/")
            {
                await Enviar(res, 200, "text/html; charset=utf-8", Html);
                return;
            }

            if (req.HttpMethod == "GET" && req.Url!.AbsolutePath == "/estado")
            {
                await Enviar(res, 200, "application/json", Estado().ToJsonString());
                return;
            }

            // anti-CSRF: header customizado + origem do painel.
            string? origem = req.Headers["Origin"];
            // A POST passes only with X-GarleVex set to "1", and with either no Origin header or
            // exactly the panel's own origin. A request without Origin is therefore accepted on
            // the header alone.
            if (req.HttpMethod != "POST" || req.Headers["X-GarleVex"] != "1" ||
                (origem != null && origem != $"http://localhost:{_cfg.PortaPainel}"))
            {
                // The body has no mensagem, so the page shows its fallback "Não foi possível."
                await Enviar(res, 403, "application/json", "{\"ok\":false}");
                return;
            }

            using var leitor = new StreamReader(req.InputStream);
            // A body of JSON null becomes an empty object. Text that isn't valid JSON, or a field
            // sent as a non-string that is later read with GetValue<string>, throws and ends as a
            // 500 through the catch.
            var corpo = JsonNode.Parse(await leitor.ReadToEndAsync()) ?? new JsonObject();

            string retorno;
            switch (req.Url!.AbsolutePath)
            {
                case "/testar":
                    // Only the message part of Conectar's result is sent back.
                    retorno = _agente.Maquininha.Conectar().msg;
                    break;
                case "/imprimir-teste":
                    // A fixed sample order and an approved Resultado build the receipt text.
                    // Imprimir sends it to the configured printer, and only its message is
                    // returned.
                    var pTeste = new Pedido("teste-000000", 100, TipoPagamento.Debito, 1, "teste", "teste");
                    retorno = Comprovante.Imprimir(_cfg.Impressora,
                        Comprovante.Texto(pTeste, new Resultado(true, "000000", null, "TESTE", "TESTE", null, false), _cfg.NomeLoja, true, 42)).msg;
                    break;
                case "/config":
                    // Trocar modo/porta/impressora e PIN exige o PIN do gestor (quem só confirma pagamento não passa daqui).
                    if (!string.IsNullOrEmpty(_cfg.PinGestorHash) &&
                        Hash(corpo["pin"]?.GetValue<string>() ?? "") != _cfg.PinGestorHash)
                    {
                        await Enviar(res, 403, "application/json", "{\"ok\":false,\"mensagem\":\"PIN do gestor errado.\"}");
                        return;
                    }

                    // A missing field keeps the current port, but the value is still trimmed and
                    // uppercased, so " com5 " becomes "COM5".
                    _cfg.PortaCom = (corpo["porta_com"]?.GetValue<string>() ?? _cfg.PortaCom).Trim().ToUpperInvariant();
                    // A missing field keeps the old value, while an empty string is stored as
                    // empty.
                    _cfg.Impressora = corpo["impressora"]?.GetValue<string>()?.Trim() ?? _cfg.Impressora;
                    _cfg.NomeLoja = corpo["nome_loja"]?.GetValue<string>()?.Trim() ?? _cfg.NomeLoja;
                    // Only the two listed modes are accepted. Any other value is ignored without
                    // an error.
                    if (corpo["modo"]?.GetValue<string>() is "simulador" or "plugpag")
                        _cfg.Modo = corpo["modo"]!.GetValue<string>();
                    // Only the length is checked, so a new PIN shorter than 4 characters is
                    // ignored and the old hash stays.
                    if (corpo["novo_pin"]?.GetValue<string>() is { Length: >= 4 } novo)
                        _cfg.PinGestorHash = Hash(novo);
                    // The settings are written out here. The reply asks for a restart because a
                    // change of mode or port takes effect only then.
                    _cfg.Salvar();
                    retorno = "Salvo. Mudou o modo ou a porta? Feche e abra o GarleVex Pagamento.";
                    break;
                case "/estornar-ultimo":
                    // Unlike /config, a reversal is refused when no PIN has ever been set.
                    if (string.IsNullOrEmpty(_cfg.PinGestorHash) ||
                        Hash(corpo["pin"]?.GetValue<string>() ?? "") != _cfg.PinGestorHash)
                    {
                        await Enviar(res, 403, "application/json", "{\"ok\":false,\"mensagem\":\"Estorno só com o PIN do gestor.\"}");
                        return;
                    }

                    retorno = await _agente.PedirEstornoUltimo(ct);
                    break;
                default:
                    await Enviar(res, 404, "application/json", "{\"ok\":false}");
                    return;
            }

            // Every successful action returns the same envelope, and the page shows its mensagem.
            await Enviar(res, 200, "application/json", new JsonObject { ["ok"] = true, ["mensagem"] = retorno }.ToJsonString());
        }
        catch (Exception ex)
        {
            // Sending the 500 can itself fail, for example if the response was already closed or
            // the client has gone. That second failure is dropped so the handler task ends
            // quietly.
            try
            {
                await Enviar(res, 500, "application/json",
                    new JsonObject { ["ok"] = false, ["mensagem"] = ex.Message }.ToJsonString());
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Sets the status and headers before writing the body, then closes the response. Content
    /// length is the UTF-8 byte count, so accented characters count as more than one byte.
    /// </summary>
    private static async Task Enviar(HttpListenerResponse r, int status, string tipo, string corpo)
    {
        var bytes = Encoding.UTF8.GetBytes(corpo);
        r.StatusCode = status;
        r.ContentType = tipo;
        // no-store makes each 2-second poll fetch a fresh state instead of a cached one.
        r.Headers["Cache-Control"] = "no-store";
        r.ContentLength64 = bytes.Length;
        await r.OutputStream.WriteAsync(bytes);
        r.Close();
    }
}
