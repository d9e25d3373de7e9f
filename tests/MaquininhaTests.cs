/*
 * Exercises the payment machines directly, with no central: the simulator, whose outcome the tests
 * expect to follow the amount in cents, and AdaptadorTef over TefClienteSimulado. The TEF tests
 * read the simulated client's Registro, the calls it received. An approved sale should end in a
 * confirm of its coupon, and the failures checked here should end in an undo of that same coupon.
 */
namespace GarleVex.PagamentoLocal.Tests;

public class MaquininhaTests
{
    /// <summary>
    /// Fixed id: the simulator's transaction code is expected to be SIM- followed by its first
    /// eight characters, giving SIM-a1b2c3d4.
    /// </summary>
    static Pedido Pedido(long centavos, TipoPagamento tipo = TipoPagamento.Credito, int parcelas = 1) =>
        new("a1b2c3d4-0000-4000-8000-000000123456", centavos, tipo, parcelas, "ref", "teste");

    [Fact]
    public void SimuladorAprovaERecusaPelosCentavos()
    {
        var s = new Simulador { EsperaMs = 0 };

        var ok = s.Cobrar(Pedido(1990, TipoPagamento.Debito), _ => { });
        Assert.True(ok.Aprovado);
        Assert.Equal("MASTERCARD (SIMULADO)", ok.Bandeira);
        Assert.Equal("SIM-a1b2c3d4", ok.CodigoTransacao);

        // 1013, 1014 and 1015 cents are expected to give a decline, a Bluetooth failure and an
        // uncertain result.
        var negada = s.Cobrar(Pedido(1013), _ => { });
        Assert.False(negada.Aprovado || negada.Incerto);
        Assert.Contains("SALDO INSUFICIENTE", negada.Motivo);
        var semConexao = s.Cobrar(Pedido(1014), _ => { });
        Assert.False(semConexao.Aprovado || semConexao.Incerto);
        Assert.Contains("Bluetooth", semConexao.Motivo);
        Assert.True(s.Cobrar(Pedido(1015), _ => { }).Incerto);
    }

    [Fact]
    public void TefAprovaCreditoParceladoGuardaAsViasEConfirma()
    {
        var tef = new TefClienteSimulado { EsperaMs = 0 };
        var a = new AdaptadorTef(tef);
        var etapas = new List<string>();

        // etapas.Add collects progress messages. Three installments should show up as CREDITO 3X
        // on the customer copy.
        var r = a.Cobrar(Pedido(1990, parcelas: 3), etapas.Add);

        Assert.True(r.Aprovado);
        Assert.Equal("TEF-123456", r.CodigoTransacao);
        Assert.Equal("VISA (SIMULADO)", r.Bandeira);
        Assert.Contains("CREDITO 3X", a.UltimaViaCliente);
        Assert.Contains("VIA DO CLIENTE", a.UltimaViaCliente);
        Assert.Contains("VIA DO ESTABELECIMENTO", a.UltimaViaLoja);
        // Exactly two calls: the sale starts with 1990 and coupon 123456, then that same coupon is
        // confirmed, leaving nothing pending.
        Assert.Equal(["iniciar venda 1990 123456", "confirmar 123456"], tef.Registro);
        Assert.Equal("Aprovado", etapas[^1]);
        Assert.Null(tef.CupomPendente);
    }

    [Theory]
    [InlineData(1013, "SALDO INSUFICIENTE")]
    [InlineData(1014, "PINPAD NAO RESPONDE")]
    [InlineData(1016, "SEM COMUNICACAO")]
    public void TefNegadaEDesfeita(long centavos, string motivo)
    {
        var tef = new TefClienteSimulado { EsperaMs = 0 };

        var r = new AdaptadorTef(tef).Cobrar(Pedido(centavos), _ => { });

        Assert.False(r.Aprovado);
        Assert.Contains(motivo, r.Motivo);
        Assert.Equal("desfazer 123456", tef.Registro[^1]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TefVendaNaoGravadaEDesfeita(bool lanca)
    {
        var tef = new TefClienteSimulado { EsperaMs = 0 };
        // Whether saving the sale returns false or throws, the adapter is expected to undo the TEF
        // sale and keep no receipt or pending coupon.
        var a = new AdaptadorTef(tef) { GravarVenda = (_, _) => lanca ? throw new IOException("disco cheio") : false };

        var r = a.Cobrar(Pedido(1990), _ => { });

        Assert.False(r.Aprovado);
        Assert.Contains("DESFEITA", r.Motivo);
        Assert.Equal("desfazer 123456", tef.Registro[^1]);
        Assert.Null(a.UltimaViaCliente);
        Assert.Null(tef.CupomPendente);
    }

    [Fact]
    public void TefVendaPendenteEDesfeitaNoProximoConectar()
    {
        var tef = new TefClienteSimulado { EsperaMs = 0 };
        // Uma venda que parou depois de aprovada (o programa caiu antes de confirmar).
        var pergunta = tef.Iniciar("venda", 1990, "000777");
        while (pergunta.Passo != TefPasso.Comprovante) pergunta = tef.Continuar(pergunta.Passo == TefPasso.Menu ? "2" : null);

        // The loop above answered "2" to every menu and null to other prompts until the receipt
        // step, and it never finalized. Coupon 000777 is therefore still pending when Conectar
        // runs.
        var (ok, msg) = new AdaptadorTef(tef).Conectar();

        Assert.True(ok);
        Assert.Contains("venda 000777 que ficou pendente foi DESFEITA", msg);
        Assert.Equal("desfazer 000777", tef.Registro[^1]);
        Assert.Null(tef.CupomPendente);
    }

    [Fact]
    public void TefSemAFormaDePagamentoNoMenuDesfaz()
    {
        var tef = new TefSemPix(new TefClienteSimulado { EsperaMs = 0 });

        // The menu offers no Pix, so the adapter is expected to stop and undo the sale it started.
        var r = new AdaptadorTef(tef).Cobrar(Pedido(1990, TipoPagamento.Pix), _ => { });

        Assert.False(r.Aprovado);
        Assert.Equal("O TEF não oferece Pix neste terminal.", r.Motivo);
        Assert.Equal("desfazer 123456", tef.Simulado.Registro[^1]);
    }

    /// <summary>O TEF simulado com um menu sem PIX.</summary>
    sealed class TefSemPix(TefClienteSimulado t) : ITefCliente
    {
        /// <summary>
        /// Exposes the wrapped client so the test can read its Registro.
        /// </summary>
        public TefClienteSimulado Simulado => t;
        public string Provedor => t.Provedor;
        public bool EhSimulado => t.EhSimulado;
        public string? CupomPendente => t.CupomPendente;
        public (bool Ok, string Estado) Configurar() => t.Configurar();
        public TefPergunta Iniciar(string funcao, long valorCentavos, string cupom) => t.Iniciar(funcao, valorCentavos, cupom);
        public void Finalizar(string cupom, bool confirmar) => t.Finalizar(cupom, confirmar);
        public TefPergunta Continuar(string? resposta)
        {
            var p = t.Continuar(resposta);
            // Only questions with options change: the "3:Pix" entry is dropped from a with-copy.
            // Every other answer, call and property passes straight through.
            return p.Opcoes is { } o ? p with { Opcoes = o.Where(x => x != "3:Pix").ToList() } : p;
        }
    }
}
