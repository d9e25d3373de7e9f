namespace GarleVex.PagamentoLocal;

/// <summary>
/// Versão da biblioteca de pagamentos.
/// </summary>
public static class Versao
{
    /// <summary>
    /// A const is copied into callers at compile time, so they see a new value only after
    /// rebuilding.
    /// </summary>
    public const string Atual = "0.1.0";
}
