namespace GarleVex.PagamentoLocal;

/// <summary>Pergunta do fluxo TEF ao operador: o passo, o texto e, quando houver, as opções ou o campo a digitar.</summary>
public sealed record TefPergunta(TefPasso Passo, string Texto, IReadOnlyList<string>? Opcoes = null, string? Campo = null);

/// <summary>Fim de uma transação TEF: aprovada ou não, com os dados da autorização e as vias do comprovante.</summary>
public sealed record TefFim(
    bool Aprovado,
    string Nsu,
    string Autorizacao,
    string Bandeira,
    string Rede,
    string Motivo,
    string ViaCliente,
    string ViaLoja);
