namespace GarleVex.PagamentoLocal;

/// <summary>
/// Adapta o roteiro de um <see cref="ITefCliente"/> (simulado ou não) à interface <see cref="IMaquininha"/> da loja.
/// A conversa de cada venda: iniciar, obedecer o TEF (menu de pagamento, parcelas) e aplicar o resultado; ao aprovar,
/// gravar a venda e só então confirmar (venda não gravada, transação desfeita); ao negar, desfazer.
/// Estorno pelo TEF só depois da homologação do provedor real.
/// Venda que ficou pendente no TEF é desfeita no próximo Conectar. O comprovante do CLIENTE fica em UltimaViaCliente;
/// o do ESTABELECIMENTO fica em UltimaViaLoja.
/// </summary>
public sealed class AdaptadorTef(ITefCliente tef) : IMaquininha
{
    private readonly ITefCliente _tef = tef;

    public string? UltimaViaCliente
    {
        get;
        private set;
    }

    public string? UltimaViaLoja
    {
        get;
        private set;
    }

    /// <summary>Limite de respostas por venda: passou daqui é TEF travado.</summary>
    public int MaxPassos
    {
        get;

        init;
    } = 60;

    /// <summary>Grava a venda na loja ao aprovar. Falhou: desfaz a transação.</summary>
    public Func<Pedido, Resultado, bool> GravarVenda
    {
        get;

        // With this default every approval is confirmed without being stored anywhere.
        init;
    } = static (_, _) => true;

    public IReadOnlyList<TipoPagamento> Tipos
    {
        get;
    } = [TipoPagamento.Credito, TipoPagamento.Debito, TipoPagamento.Voucher, TipoPagamento.Pix];

    public string Nome => "TEF · " + _tef.Provedor;

    public bool EhSimulador => _tef.EhSimulado;

    /// <summary>
    /// Matches the 1 to 12 range the simulator accepts.
    /// </summary>
    public int ParcelasMax => 12;

    public (bool ok, string msg) Conectar()
    {
        (bool ok, string estado) = _tef.Configurar();

        // Venda que terminou sem confirmação (o TEF caiu no meio da transação): desfaz AGORA,
        // antes do operador poder cobrar a mesma venda por outra forma de pagamento.
        if (ok && _tef.CupomPendente is string orfa)
        {
            // The pending sale is undone before the terminal is reported ready, and Ok stays true.
            _tef.Finalizar(orfa, false);
            return (true, estado + " · venda " + orfa + " que ficou pendente foi DESFEITA");
        }

        return (ok, estado);
    }

    // Mesmo número do menu do TEF: 1 crédito, 2 débito, 3 PIX, 4 voucher.
    private static string OpcaoDoTipo(TipoPagamento t) => t switch
    {
        TipoPagamento.Credito => "1",
        TipoPagamento.Debito => "2",
        TipoPagamento.Pix => "3",
        _ => "4"
    };

    public Resultado Cobrar(Pedido p, Action<string> etapa)
    {
        string cupom = Referencia(p);
        TefPergunta pergunta = _tef.Iniciar("venda", p.ValorCentavos, cupom);
        string? viaCliente = null;
        string? viaLoja = null;

        // Each pass consumes one TEF answer. Running out of passes falls through to the undo after
        // the loop.
        for (int i = 0; i < MaxPassos; i++)
        {
            switch (pergunta.Passo)
            {
                case TefPasso.MensagemOperador:
                case TefPasso.MensagemCliente:
                    etapa(pergunta.Texto);
                    pergunta = _tef.Continuar(null);
                    break;

                case TefPasso.Menu:
                    // Escolhe a opção pelo número da forma de pagamento; se o TEF não a oferece, desfaz.
                    string escolha = OpcaoDoTipo(p.Tipo);

                    // If the TEF sends no option list, the choice is sent without checking.
                    if (pergunta.Opcoes is { } ofertadas && !ofertadas.Any(o => o.StartsWith(escolha + ":")))
                    {
                        _tef.Finalizar(cupom, false);
                        return Resultado.Recusado($"O TEF não oferece {p.Tipo} neste terminal.", false);
                    }

                    pergunta = _tef.Continuar(escolha);
                    break;

                case TefPasso.PedirDado:
                    // Zero or negative installments are sent as 1. Any other requested field is
                    // answered with an empty string.
                    pergunta = _tef.Continuar(pergunta.Campo == "parcelas" ? Math.Max(1, p.Parcelas).ToString() : "");
                    break;

                case TefPasso.Comprovante:
                    // Any receipt not tagged "via_loja" is kept as the customer copy.
                    if (pergunta.Campo == "via_loja")
                        viaLoja = pergunta.Texto;
                    else
                        viaCliente = pergunta.Texto;

                    pergunta = _tef.Continuar(null);
                    break;

                case TefPasso.Resultado:
                    // Expected forms are "APROVADA|a|b|network" and "NEGADA|reason". Missing
                    // fields become null rather than throwing.
                    string[] campos = pergunta.Texto.Split('|');

                    if (campos[0] != "APROVADA")
                    {
                        _tef.Finalizar(cupom, false);
                        return Resultado.Recusado(campos.Length > 1 ? campos[1] : "Negada", false);
                    }

                    var aprovado = new Resultado(true, campos.ElementAtOrDefault(1), campos.ElementAtOrDefault(2), campos.ElementAtOrDefault(3), "TEF-" + cupom, null);
                    bool gravada = false;

                    // An exception is treated like a failed save, so the transaction is undone
                    // instead of left pending.
                    try
                    {
                        gravada = GravarVenda(p, aprovado);
                    }
                    catch
                    {
                        gravada = false;
                    }

                    // Confirm comes only after the save. Confirming first could charge a sale the
                    // shop has no record of.
                    _tef.Finalizar(cupom, gravada);

                    if (!gravada)
                        return Resultado.Recusado("Venda não gravada: a transação foi DESFEITA no TEF. Cobre de novo.", false);

                    // Receipts are replaced only for a stored sale. Denied or undone sales keep
                    // the previous ones.
                    UltimaViaCliente = viaCliente;
                    UltimaViaLoja = viaLoja;
                    etapa("Aprovado");
                    return aprovado;
            }
        }

        _tef.Finalizar(cupom, false);
        return Resultado.Recusado("O TEF não terminou a conversa: transação desfeita.", true);
    }

    public (bool ok, string? erro) Estornar(string codigoTransacao, Action<string> etapa)
    {
        // O cancelamento pelo TEF real depende do provedor escolhido e só vale depois da homologação.
        etapa("Cancelamento pelo TEF (simulado)");
        // The simulator always reports success; any other provider always refuses.
        return EhSimulador ? (true, null) : (false, "Cancelamento pelo TEF real: disponível depois da homologação com o provedor.");
    }

    public string Estado() =>
        _tef.CupomPendente is not null ? "TEF com venda pendente" : (EhSimulador ? "TEF simulado" : "TEF");

    /// <summary>Referência do pedido para o TEF: os 6 últimos dígitos do Id, completados com zeros à esquerda.</summary>
    public static string Referencia(Pedido p)
    {
        // Example: "PED-98-0001234" gives digits "980001234" and then "001234". "A7" gives
        // "000007", and an Id with no digits gives "000000".
        string digitos = new(p.Id.Where(char.IsDigit).ToArray());
        return (digitos.Length >= 6 ? digitos[^6..] : digitos.PadLeft(6, '0'));
    }
}
