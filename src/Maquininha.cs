/*
 * Adapters for card terminals behind one interface. A point of sale picks an IMaquininha, calls
 * Conectar to check the terminal, then calls Cobrar with a Pedido, and later calls Estornar with
 * the CodigoTransacao from the Resultado. Simulador answers after a fixed pause and picks its
 * outcome from the cents of the amount. PlugPagWindows calls the native PPPagSeguro.dll and runs
 * every call under one lock. It reads each native result from a zeroed unmanaged buffer whose
 * fields sit at fixed offsets. A Resultado with Incerto set means the charge may still have gone
 * through, so it must be checked on the terminal before charging again.
 */
namespace GarleVex.PagamentoLocal;

using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The amount is in cents. Id feeds the simulated transaction code and, through Referencia, the
/// ten-character PlugPag reference.
/// </summary>
public sealed record Pedido(string Id, long ValorCentavos, TipoPagamento Tipo, int Parcelas, string Referencia, string Descricao);
/// <summary>
/// Incerto marks a refusal whose real outcome is unknown; in this code only Recusado sets it, and
/// always with Aprovado false.
/// </summary>
public sealed record Resultado(bool Aprovado, string? Nsu, string? Autorizacao, string? Bandeira, string? CodigoTransacao, string? Motivo,
    bool Incerto = false)
{
    public static Resultado Recusado(string motivo, bool incerto = false) => new(false, null, null, null, null, motivo, incerto);
}

// ---------------------------------------------------------------------------
// SIMULADOR — finge maquininha: aprovado no timing real, sem dinheiro. Serve p/
// validar o fluxo inteiro (caixa -> servico -> centro -> volta ao caixa) sem a Moderninha.
// Gatilhos pelos centavos do valor: 13 recusa, 14 erro de conexao, 15 cobranca incerta.
// ---------------------------------------------------------------------------
public sealed class Simulador : IMaquininha
{
    public string Nome => "Simulador (nada é cobrado)";
    public bool EhSimulador => true;
    public IReadOnlyList<TipoPagamento> Tipos { get; } = new[] { TipoPagamento.Credito, TipoPagamento.Debito, TipoPagamento.Voucher };
    public int ParcelasMax => 12;
    /// <summary>
    /// Pause before every simulated answer; Estornar waits half of it.
    /// </summary>
    public int EsperaMs { get; init; } = 1500;

    public (bool ok, string msg) Conectar() => (true, "Simulador pronto");

    public Resultado Cobrar(Pedido p, Action<string> etapa)
    {
        etapa("Aproxime, insira ou passe o cartão na maquininha"); Thread.Sleep(EsperaMs);
        // Only the last two digits of the amount choose the outcome: 1013 cents gives c = 13 and a
        // decline, 2015 gives 15 and an uncertain refusal, and any other ending is approved.
        var c = p.ValorCentavos % 100;
        if (c == 13) return Resultado.Recusado("SALDO INSUFICIENTE (simulado)");
        if (c == 14) return Resultado.Recusado("Maquininha fora de alcance ou desligada (Bluetooth) — simulado");
        if (c == 15) return Resultado.Recusado("A conexão caiu no meio: confira na maquininha antes de cobrar de novo (simulado)", incerto: true);
        etapa("Aprovado");
        // UTC ticks give a long digit string to slice: its last nine digits become the NSU, and
        // its last four follow "SIM" in the authorisation.
        var nsu = DateTime.UtcNow.Ticks.ToString();
        return new Resultado(true,
            nsu[^9..], "SIM" + nsu[^4..],
            p.Tipo == TipoPagamento.Debito ? "MASTERCARD (SIMULADO)" : "VISA (SIMULADO)",
            "SIM-" + p.Id[..8], null);
    }

    public (bool ok, string? erro) Estornar(string codigoTransacao, Action<string> etapa)
    {
        // Always reports success, whatever code is passed.
        etapa("Estorno (simulado)"); Thread.Sleep(EsperaMs / 2);
        return (true, null);
    }

    public string Estado() => "simulador";
}

// ---------------------------------------------------------------------------
// PlugPag Windows via P/Invoke direto na PPPagSeguro.dll.
// ---------------------------------------------------------------------------
public sealed class PlugPagWindows : IMaquininha
{
    public IReadOnlyList<TipoPagamento> Tipos { get; } = new[] { TipoPagamento.Credito, TipoPagamento.Debito, TipoPagamento.Voucher };

    /// <summary>
    /// These are indices into Campos, not byte offsets; Pos turns an index into the offset where
    /// that field starts.
    /// </summary>
    private const int MENSAGEM = 1, CODIGO = 2, NSU = 5, BANDEIRA = 6, REFERENCIA = 9;

    // layout do resultado da transacao: sequencia de campos com tamanhos fixos
    private static readonly int[] Campos = { 65543, 1024, 33, 11, 9, 13, 31, 7, 5, 11, 66 };
    /// <summary>
    /// Size of the unmanaged buffer given to each native call that fills a result.
    /// </summary>
    private static readonly int Tamanho = Campos.Sum();
    /// <summary>
    /// The offset of field i is the sum of the sizes before it: CODIGO (2) starts at 65543 + 1024 =
    /// 66567.
    /// </summary>
    private static int Pos(int i) => Campos.Take(i).Sum();

    [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SetVersionName(byte[] app, byte[] versao);

    [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int InitBTConnection(byte[] porta);

    [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SimplePaymentTransaction(int metodo, int tipoParcelamento, uint parcelas, byte[] valor, byte[] referencia, IntPtr resultado);

    [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CancelTransaction(IntPtr resultado);

    [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetLastApprovedTransactionStatus(IntPtr resultado);

    [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetVersionLib();

    /// <summary>
    /// Conectar, Cobrar and Estornar all take this lock, so only one native call sequence uses the
    /// terminal at a time.
    /// </summary>
    private readonly object _trava = new();
    private readonly string _porta;
    /// <summary>
    /// Written only by Conectar and returned by Estado.
    /// </summary>
    private string _estado = "desconectado";

    public PlugPagWindows(string portaCom) => _porta = portaCom;

    public string Nome => "PagBank PlugPag (Bluetooth, " + _porta + ")";
    public bool EhSimulador => false;
    public int ParcelasMax => 12;

    /// <summary>
    /// Cuts the string to max characters and appends a zero byte, so the native side gets a
    /// null-terminated ASCII string of at most max + 1 bytes; the ASCII encoder replaces characters
    /// outside ASCII.
    /// </summary>
    private static byte[] Asciiz(string s, int max) => Encoding.ASCII.GetBytes(s.Length > max ? s[..max] : s).Append((byte)0).ToArray();

    public (bool ok, string msg) Conectar()
    {
        // A missing DLL becomes the state "sem DLL" and a message, not an exception.
        lock (_trava) try
        {
            // The app name and version are registered before the Bluetooth connection is opened on
            // the COM port.
            SetVersionName(Asciiz("GarleVexPagamento", 25), Asciiz(Versao.Atual, 10));
            var cod = InitBTConnection(Asciiz(_porta, 8));
            _estado = cod == 0 ? "conectado" : "erro " + cod;
            var ver = Marshal.PtrToStringAnsi(GetVersionLib()) ?? "?";
            return (cod == 0, cod == 0 ? "Maquininha na " + _porta + " (PlugPag " + ver + ")"
                : "Não conectou na " + _porta + " (código " + cod + "). Confira o pareamento Bluetooth e a porta COM.");
        }
        catch (DllNotFoundException) { _estado = "sem DLL"; return (false, "PPPagSeguro.dll não encontrada: copie as DLLs da PlugPag (pasta lib) — veja o LEIA-ME."); }
        catch (Exception e) { _estado = "erro"; return (false, e.Message); }
    }

    /// <summary>
    /// Reads the null-terminated text at the start of a field and trims it; an untouched, zeroed
    /// field reads as "".
    /// </summary>
    private static string Ler(IntPtr p, int campo) => (Marshal.PtrToStringAnsi(p + Pos(campo)) ?? "").Trim();

    public Resultado Cobrar(Pedido p, Action<string> etapa)
    {
        lock (_trava)
        {
            // finally frees this buffer on every path, including the early Pix return and a
            // missing DLL.
            var res = Marshal.AllocHGlobal(Tamanho);
            try
            {
                // Zeroed first so that fields the library does not fill read as empty strings.
                for (var i = 0; i < Tamanho; i++) Marshal.WriteByte(res, i, 0);
                // Pix and any other type map to 0 and are refused before the terminal is touched.
                int metodo = p.Tipo switch { TipoPagamento.Credito => 1, TipoPagamento.Debito => 2, TipoPagamento.Voucher => 3, _ => 0 };
                if (metodo == 0) return Resultado.Recusado("Pix não disponível na maquininha pelo Windows: use o Pix por QR Code na tela.");
                // Zero or negative installments become 1; any count above 1 changes the
                // installment type argument from 1 to 2.
                var parcelas = Math.Max(1, p.Parcelas);
                var referencia = Referencia(p.Id);
                etapa("Aproxime, insira ou passe o cartão na maquininha");
                // Blocks until the terminal answers; the amount goes as decimal cents, so 1990 is
                // sent as "1990" plus a terminator.
                var cod = SimplePaymentTransaction(metodo, parcelas > 1 ? 2 : 1, (uint)parcelas,
                    Asciiz(p.ValorCentavos.ToString(), 13), Asciiz(referencia, 10), res);
                if (cod == 0)
                {
                    etapa("Aprovado");
                    return new Resultado(true, Ler(res, NSU), null, Ler(res, BANDEIRA), Ler(res, CODIGO), null);
                }
                var msg = Ler(res, MENSAGEM);
                // This code is a plain decline: the terminal's message is shown if there is one,
                // otherwise a default text.
                if (cod == -1004) return Resultado.Recusado(string.IsNullOrEmpty(msg) ? "Transação negada" : msg);
                // timeout de leitura (-1019) ou erro de comunicacao Bluetooth (<= -2000) = estado incerto:
                // a venda pode ter passado mesmo. So e aprovado pela resposta do
                // Status (codigo 0 + referencia NOSSA); sem confirmacao, incerto mesmo.
                if (cod == -1019 || cod <= -2000)
                {
                    etapa("Conferindo na maquininha…");
                    Thread.Sleep(1500);
                    // The return value is ignored; the status query below decides the outcome.
                    InitBTConnection(Asciiz(_porta, 8)); // reconecta: o canal BT pode ter caido
                    // Cleared again so that stale fields from the failed payment cannot match the
                    // reference.
                    for (var i = 0; i < Tamanho; i++) Marshal.WriteByte(res, i, 0);
                    // Approval needs both a zero status and the same reference that was sent, so
                    // an approved sale from another order does not count.
                    if (GetLastApprovedTransactionStatus(res) == 0 && Ler(res, REFERENCIA) == referencia)
                        return new Resultado(true, Ler(res, NSU), null, Ler(res, BANDEIRA), Ler(res, CODIGO), null);
                    return Resultado.Recusado($"Sem resposta da maquininha (Bluetooth, código {cod}). Confira na Moderninha se a venda passou antes de cobrar de novo.", incerto: true);
                }
                // Any other nonzero code is a refusal that is not marked uncertain.
                return Resultado.Recusado(string.IsNullOrEmpty(msg) ? "Não aprovado (código " + cod + ")" : msg);
            }
            catch (DllNotFoundException) { return Resultado.Recusado("PlugPag não instalada neste computador (PPPagSeguro.dll)."); }
            finally { Marshal.FreeHGlobal(res); }
        }
    }

    public (bool ok, string? erro) Estornar(string codigoTransacao, Action<string> etapa)
    {
        lock (_trava)
        {
            var res = Marshal.AllocHGlobal(Tamanho);
            try
            {
                for (var i = 0; i < Tamanho; i++) Marshal.WriteByte(res, i, 0);
                etapa("Estorno: confirme na maquininha a venda a estornar");
                // CancelTransaction takes only the result buffer; the sale is chosen on the
                // terminal, as the step message asks.
                var cod = CancelTransaction(res);
                // On failure, the terminal message is used when it is not empty; otherwise the
                // numeric code is reported.
                return cod == 0 ? (true, null) : (false, Ler(res, MENSAGEM) is { Length: > 0 } m ? m : "Estorno não concluído (código " + cod + ")");
            }
            finally { Marshal.FreeHGlobal(res); }
        }
    }

    public string Estado() => _estado;

    /// <summary>Referencia do pedido ate 10 letras/digitos (limite do campo reservado da PlugPag).</summary>
    public static string Referencia(string id)
    {
        // Keeps the letters and digits in uppercase, then the last ten of them: "a1b2-c3d4-e5f6"
        // becomes "A1B2C3D4E5F6" and then "B2C3D4E5F6".
        var limpo = new string(id.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return limpo.Length <= 10 ? limpo : limpo[^10..];
    }
}

/// <summary>
/// Pix is not in either Tipos list, and PlugPagWindows refuses it.
/// </summary>
public enum TipoPagamento
{
    Credito,
    Debito,
    Voucher,
    Pix
}

/// <summary>
/// Uma maquininha da loja. O PdV escolhe uma e usa esta interface.
/// Todas seguem o mesmo roteiro: Conectar (conferir o terminal), Cobrar (débito, crédito, voucher
/// ou PIX), Estornar (para devolver venda de cartão).
/// </summary>
public interface IMaquininha
{
    string Nome { get; }

    /// <summary>
    /// True only for Simulador, which charges nothing.
    /// </summary>
    bool EhSimulador { get; }

    IReadOnlyList<TipoPagamento> Tipos { get; }

    int ParcelasMax { get; }

    (bool ok, string msg) Conectar();

    /// <summary>Cobra. As etapas (o que está acontecendo) chegam pelo Action; bloqueia enquanto o cliente digita.</summary>
    Resultado Cobrar(Pedido p, Action<string> etapa);

    /// <summary>Devolve uma venda paga no cartão; `codigoTransacao` vem do Resultado da venda.</summary>
    (bool ok, string? erro) Estornar(string codigoTransacao, Action<string> etapa);

    /// <summary>
    /// Short status text; PlugPagWindows returns what its last Conectar recorded.
    /// </summary>
    string Estado();
}
