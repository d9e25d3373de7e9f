namespace GarleVex.PagamentoLocal;

/// <summary>
/// A conversa do TEF reduzida a passos: o TEF diz o que mostrar (mensagens para o operador e para o cliente,
/// menu de pagamento, pedido de dados, comprovantes) e, no fim, devolve aprovada ou negada; a loja só responde.
/// </summary>
public enum TefPasso
{
    /// <summary>
    /// Only Resultado ends the adapter's loop. Every other step is answered with Continuar.
    /// </summary>
    MensagemOperador,
    MensagemCliente,
    Menu,
    PedirDado,
    Comprovante,
    Resultado
}
