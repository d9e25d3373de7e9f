/*
 * Checks the built program as a separate process in --diagnostico mode, the config file round
 * trip, and the layout of the customer receipt as text and as printer bytes.
 */
using System.Diagnostics;

namespace GarleVex.PagamentoLocal.Tests;

public class ProgramaTests
{
    [Theory]
    [InlineData("COM5", 0, "OK  Maquininha na COM5 (PlugPag ")]
    [InlineData("XYZ", 1, "ERRO Não conectou na XYZ")]
    public void DiagnosticoTestaAConexaoESaiComOCodigo(string porta, int codigo, string linha)
    {
        var dados = Directory.CreateTempSubdirectory("garlevex-diag").FullName;
        File.WriteAllText(Path.Combine(dados, "config.json"), $$"""{"Modo":"plugpag","PortaCom":"{{porta}}"}""");
        var info = new ProcessStartInfo("dotnet", ["GarleVex.PagamentoLocal.dll", "--diagnostico"])
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true,
        };
        // A private data folder makes the child process read this test's config.json, with plugpag
        // mode and the given port.
        info.Environment["GARLEVEX_PAGAMENTO_DADOS"] = dados;
        using var p = Process.Start(info)!;
        // Reading all output before WaitForExit keeps the child from blocking on a full output
        // pipe.
        var saida = p.StandardOutput.ReadToEnd();
        p.WaitForExit();

        Assert.Equal(codigo, p.ExitCode);
        Assert.Contains("GarleVex Pagamento Local 0.1.0 · modo plugpag · PagBank PlugPag (Bluetooth, " + porta + ")", saida);
        Assert.Contains(linha, saida);
    }

    [Fact]
    public void ConfigVoltaDoArquivoSemOTokenAberto()
    {
        new Config { Modo = "tef-simulado", PinGestorHash = Painel.Hash("1234"), Token = "segredo-do-terminal" }.Salvar();

        // The token must not appear verbatim in the file, yet Carregar has to give it back.
        Assert.DoesNotContain("segredo-do-terminal", File.ReadAllText(Path.Combine(Config.Pasta, "config.json")));
        var lida = Config.Carregar();
        Assert.Equal("tef-simulado", lida.Modo);
        Assert.Equal(Painel.Hash("1234"), lida.PinGestorHash);
        Assert.Equal("segredo-do-terminal", lida.Token);
    }

    [Fact]
    public void ComprovanteDoClienteEmTextoEEscPos()
    {
        var p = new Pedido("pedido-1", 12345, TipoPagamento.Credito, 3, "pedido-1", "");
        var texto = Comprovante.Texto(p, new Resultado(true, "123456", null, "VISA", "SIM-pedido-1", null), "Padaria São João", false);
        var linhas = texto.Split('\n');

        // The receipt is 42 columns wide, with centred, upper-cased, accent-free headings. PADARIA
        // SAO JOAO has 16 characters, so (42 - 16) / 2 = 13 spaces. 12345 cents prints as R$
        // 123,45.
        Assert.Equal(new string(' ', 13) + "PADARIA SAO JOAO", linhas[0]);
        Assert.Equal(new string(' ', 14) + "VIA DO CLIENTE", linhas[1]);
        Assert.Equal(new string('-', 42), linhas[2]);
        Assert.Equal(["CREDITO 3x", "VALOR: R$ 123,45", "BANDEIRA: VISA", "NSU: 123456", "COD.: SIM-pedido-1"], linhas[3..8]);
        Assert.Equal(new string(' ', 12) + "TRANSACAO APROVADA", linhas[^2]);

        var bytes = Comprovante.EscPos("CAFÉ\nOK\n");
        // The text is expected with accents removed and each \n turned into \r\n, between fixed
        // leading and trailing bytes.
        Assert.Equal([0x1B, 0x40, .. "CAFE\r\nOK\r\n"u8.ToArray(), 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00], bytes);
    }
}
