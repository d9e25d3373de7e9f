namespace GarleVex.PagamentoLocal;

/// <summary>
/// Um TEF simulado em memória, para ensaiar todo o fluxo sem cliente, driver nem PinPad.
/// Roteiro (como um TEF de verdade): a loja pede a venda, o TEF exibe textos ao operador e ao cliente,
/// pede a forma de pagamento, coleta os dados (parcelas) e, no fim, devolve APROVADA ou NEGADA.
/// As duas vias do comprovante vêm antes do resultado. Cada resposta "demora" um pouco (EsperaMs),
/// como acontece na loja real. O valor em centavos dita o final da transação: termina em 13 = NEGADA
/// por saldo, 14 = sem resposta do PinPad, 16 = sem comunicação com o servidor; qualquer outro = aprovada.
/// </summary>
public sealed class TefClienteSimulado : ITefCliente
{
    /// <summary>
    /// Holds the state of one conversation only. Iniciar resets every field, so a second sale
    /// started mid-conversation discards the first.
    /// </summary>
    private long _valor;
    private int _etapa;
    private string _cupom = "";
    private string _modalidade = "";
    private int _parcelas = 1;

    public string Provedor
    {
        get;

        init;
    } = "TEF simulado";

    /// <summary>Cada resposta do TEF simulado demora um pouco, como acontece na loja real.</summary>
    public int EsperaMs
    {
        get;

        init;
    } = 300;

    /// <summary>Rastro do ensaio, na ordem: cada início de transação e cada confirmação ou desfazimento.</summary>
    public List<string> Registro
    {
        get;
    } = [];

    public bool EhSimulado => true;

    /// <summary>Venda aprovada que ainda não foi confirmada nem desfeita; a loja desfaz no próximo abrir.</summary>
    public string? CupomPendente
    {
        get;
        private set;
    }

    public (bool Ok, string Estado) Configurar() => (true, "TEF simulado pronto (nenhum PinPad real; nada é cobrado)");

    public TefPergunta Iniciar(string funcao, long valorCentavos, string cupom)
    {
        _valor = valorCentavos;
        _cupom = cupom;
        // Resetting to 0 makes the first Continuar land on step 1 (the menu); otherwise a new sale
        // would resume at the old step.
        _etapa = 0;
        _modalidade = "";
        _parcelas = 1;
        Registro.Add($"iniciar {funcao} {valorCentavos} {cupom}");

        return new TefPergunta(TefPasso.MensagemOperador, "AGUARDE, CONECTANDO AO SERVIDOR TEF", null, null);
    }

    public TefPergunta Continuar(string? resposta)
    {
        // The delay runs on every call, including the recursive one at step 2, so non-credit sales
        // wait twice there.
        Thread.Sleep(EsperaMs);
        _etapa++;

        switch (_etapa)
        {
            case 1:
                return new TefPergunta(
                    TefPasso.Menu,
                    "SELECIONE A FORMA DE PAGAMENTO",
                    ["1:Credito", "2:Debito", "3:Pix", "4:Voucher"],
                    null);

            case 2:
                _modalidade = resposta switch
                {
                    "1" => "CREDITO",
                    "2" => "DEBITO",
                    "3" => "PIX",
                    "4" => "VOUCHER",
                    _ => ""
                };

                if (_modalidade == "")
                    return Fim(false, "OPCAO INVALIDA");

                // Non-credit sales skip the installments question by recursing, which moves _etapa
                // to 3 with a null answer; _parcelas stays 1.
                return _modalidade == "CREDITO" ? new TefPergunta(TefPasso.PedirDado, "NUMERO DE PARCELAS", null, "parcelas") : Continuar(null);

            case 3:
                // The range 1 to 12 matches ParcelasMax in AdaptadorTef. Non-credit sales never
                // check their answer here.
                if (_modalidade == "CREDITO" && (!int.TryParse(resposta, out _parcelas) || _parcelas < 1 || _parcelas > 12))
                    return Fim(false, "PARCELAS INVALIDAS");

                return new TefPergunta(
                    TefPasso.MensagemCliente,
                    _modalidade == "PIX" ? "PAGUE O QR CODE NO VISOR" : "INSIRA, PASSE OU APROXIME O CARTAO",
                    null,
                    null);

            case 4:
                return new TefPergunta(TefPasso.MensagemCliente, "DIGITE A SENHA NO PINPAD", null, null);

            case 5:
                return new TefPergunta(TefPasso.MensagemOperador, "TRANSACAO EM ANDAMENTO", null, null);

            case 6:
                // Example: 12313 centavos gives 13, a denial. A negative amount gives a negative
                // remainder, so -13 never matches.
                long sufixo = _valor % 100L;

                if (sufixo == 13L)
                    return Fim(false, "NEGADA - SALDO INSUFICIENTE (SIMULADO)");

                if (sufixo == 14L)
                    return Fim(false, "PINPAD NAO RESPONDE (SIMULADO)");

                if (sufixo == 16L)
                    return Fim(false, "SEM COMUNICACAO COM O SERVIDOR TEF (SIMULADO)");

                // A sale is marked pending only once approved and before the receipts. If nothing
                // calls Finalizar after this point, the next Conectar undoes it.
                CupomPendente = _cupom;
                return new TefPergunta(TefPasso.Comprovante, ViaTexto("VIA DO CLIENTE"), null, "via_cliente");

            case 7:
                return new TefPergunta(TefPasso.Comprovante, ViaTexto("VIA DO ESTABELECIMENTO"), null, "via_loja");

            default:
                return Fim(true, null);
        }
    }

    /// <summary>
    /// Example: 12345 gives "R$ 123,45" and 5 gives "R$ 0,05". "2X" is shown only above one
    /// installment.
    /// </summary>
    private string ViaTexto(string titulo) =>
        $"      TEF SIMULADO - NAO VALE\n{titulo}\n{_modalidade}{(_parcelas > 1 ? $" {_parcelas}X" : "")}\nVALOR: R$ {_valor / 100L},{_valor % 100L:00}\nCUPOM {_cupom}\n";

    /// <summary>Resultado da transação; a rede do cartão é inventada coerente com a modalidade (débito = Mastercard).</summary>
    private TefPergunta Fim(bool aprovado, string? motivo)
    {
        // Both codes come from the same tick count, so two sales in the same tick share them. The
        // text is split on '|' by the adapter, so a reason containing '|' would be cut short.
        string unico = DateTime.UtcNow.Ticks.ToString();
        string estado = aprovado
            ? $"APROVADA|{unico[^9..]}|T{unico[^5..]}|{(_modalidade == "DEBITO" ? "MASTERCARD" : _modalidade == "PIX" ? "PIX" : "VISA")} (SIMULADO)"
            : "NEGADA|" + motivo;

        return new TefPergunta(TefPasso.Resultado, estado, null, null);
    }

    public void Finalizar(string cupom, bool confirmar)
    {
        Registro.Add(confirmar ? "confirmar " + cupom : "desfazer " + cupom);

        // Only the matching coupon clears the pending mark; finalizing another coupon leaves it in
        // place.
        if (CupomPendente == cupom)
            CupomPendente = null;
    }
}
