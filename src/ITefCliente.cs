namespace GarleVex.PagamentoLocal;

/// <summary>
/// Um cliente de TEF (simulado ou real): conduz a conversa de uma transação passo a passo.
/// </summary>
public interface ITefCliente
{
    string Provedor { get; }

    bool EhSimulado { get; }

    (bool Ok, string Estado) Configurar();

    /// <summary>
    /// Starts a conversation. The caller answers each step with Continuar until a Resultado step,
    /// then calls Finalizar with the same coupon.
    /// </summary>
    TefPergunta Iniciar(string funcao, long valorCentavos, string cupom);

    TefPergunta Continuar(string? resposta);

    /// <summary>
    /// Passing false undoes the transaction instead of confirming it.
    /// </summary>
    void Finalizar(string cupom, bool confirmar);

    /// <summary>Transação que ficou sem confirmação nem desfazimento.</summary>
    string? CupomPendente { get; }
}
