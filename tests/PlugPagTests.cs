namespace GarleVex.PagamentoLocal.Tests;

/// <summary>PlugPagWindows sobre o stand-in da PPPagSeguro.dll (stubs/plugpag), compilado ao lado dos testes.</summary>
public class PlugPagTests
{
    static Pedido Pedido(string id, long centavos, TipoPagamento tipo = TipoPagamento.Credito) => new(id, centavos, tipo, 1, id, "teste");

    [Fact]
    public void ConectaSoNaPortaCom()
    {
        // A name that is not a COM port fails to connect.
        var (ok, msg) = new PlugPagWindows("XYZ").Conectar();
        Assert.False(ok);
        Assert.Contains("Não conectou na XYZ", msg);

        var m = new PlugPagWindows("COM5");
        (ok, msg) = m.Conectar();
        Assert.True(ok);
        Assert.StartsWith("Maquininha na COM5 (PlugPag ", msg);
        Assert.Equal("conectado", m.Estado());
    }

    [Fact]
    public void CobraRecuperaPeloStatusEEstorna()
    {
        var m = new PlugPagWindows("COM5");
        m.Conectar();

        var ok = m.Cobrar(Pedido("pedido-0001", 1990, TipoPagamento.Debito), _ => { });
        Assert.True(ok.Aprovado);
        Assert.Equal("MASTERCARD", ok.Bandeira);
        Assert.Matches("^[0-9]+$", ok.Nsu);
        // The transaction code is expected to end with the NSU.
        Assert.EndsWith(ok.Nsu!, ok.CodigoTransacao);

        var negada = m.Cobrar(Pedido("pedido-0002", 1013), _ => { });
        Assert.False(negada.Aprovado);
        Assert.Equal("TRANSACAO NEGADA - SALDO INSUFICIENTE", negada.Motivo);

        // Timeout de leitura com a venda passada: aprovada pelo status com a nossa referência.
        var recuperada = m.Cobrar(Pedido("pedido-0003", 1015), _ => { });
        Assert.True(recuperada.Aprovado);
        Assert.Equal("VISA", recuperada.Bandeira);
        // The recovered sale must be a new transaction, not the earlier approval.
        Assert.NotEqual(ok.Nsu, recuperada.Nsu);

        // Bluetooth caiu sem venda: a última aprovada é de outro pedido.
        var incerta = m.Cobrar(Pedido("pedido-0004", 1014), _ => { });
        Assert.False(incerta.Aprovado);
        Assert.True(incerta.Incerto);
        Assert.Contains("Confira na Moderninha", incerta.Motivo);

        Assert.Contains("Pix não disponível", m.Cobrar(Pedido("pedido-0005", 500, TipoPagamento.Pix), _ => { }).Motivo);

        // The refund uses the recovered sale's transaction code and expects success with no
        // message.
        Assert.Equal((true, null), m.Estornar(recuperada.CodigoTransacao!, _ => { }));
    }
}
