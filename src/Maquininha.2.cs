namespace GarleVex.PagamentoLocal;

/// <summary>
/// This order differs from the TEF menu numbers (PIX 3, voucher 4). Map through OpcaoDoTipo, never
/// by the enum's numeric value.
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

    bool EhSimulador { get; }

    IReadOnlyList<TipoPagamento> Tipos { get; }

    /// <summary>
    /// The highest number of installments this terminal accepts for credit.
    /// </summary>
    int ParcelasMax { get; }

    (bool Ok, string Estado) Conectar();

    /// <summary>Cobra. As etapas (o que está acontecendo) chegam pelo Action; bloqueia enquanto o cliente digita.</summary>
    Resultado Cobrar(Pedido p, Action<string> etapa);

    /// <summary>Devolve uma venda paga no cartão; `codigoTransacao` vem do Resultado da venda.</summary>
    (bool Ok, string? Erro) Estornar(string codigoTransacao, Action<string> etapa);

    /// <summary>
    /// A short status text for display.
    /// </summary>
    string Estado();
}
