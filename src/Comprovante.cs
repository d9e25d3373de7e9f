/*
 * Builds the customer receipt as plain text and sends it to a thermal printer as a raw job through
 * the Windows print spooler. Texto lays out the lines for a given column width, centring headings
 * and stripping accents. EscPos turns that text into bytes framed by the printer commands, and
 * Imprimir checks the printer name and platform before passing those bytes to Raw.Enviar, turning
 * every failure into a message instead of an exception.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace GarleVex.PagamentoLocal;

/// <summary>Via do cliente na impressora térmica do Caixa (texto ESC/POS, 42 colunas).</summary>
public static class Comprovante
{
    public static string Texto(Pedido p, Resultado r, string? loja, bool simulado, int colunas = 42)
    {
        // Credit with Parcelas 3 gives "CREDITO 3x" and with 1 gives "CREDITO A VISTA"; any type
        // other than credit, debit or voucher is titled PIX.
        var titulo = p.Tipo switch { TipoPagamento.Credito => p.Parcelas > 1 ? $"CREDITO {p.Parcelas}x" : "CREDITO A VISTA", TipoPagamento.Debito => "DEBITO", TipoPagamento.Voucher => "VOUCHER", _ => "PIX" };
        var ls = new List<string>
        {
            Centro(SemAcento(string.IsNullOrWhiteSpace(loja) ? "COMPROVANTE" : loja).ToUpperInvariant(), colunas),
            Centro("VIA DO CLIENTE", colunas),
            new string('-', colunas),
            titulo,
            $"VALOR: R$ {p.ValorCentavos / 100m:0.00}".Replace('.', ','),
        };
        // Optional lines are left out when the field is null or empty.
        if (!string.IsNullOrEmpty(r.Bandeira)) ls.Add("BANDEIRA: " + SemAcento(r.Bandeira));
        if (!string.IsNullOrEmpty(r.Nsu)) ls.Add("NSU: " + r.Nsu);
        if (!string.IsNullOrEmpty(r.CodigoTransacao)) ls.Add("COD.: " + r.CodigoTransacao);
        // The date is the local time when the text is built, not a time returned by the terminal.
        ls.Add($"DATA: {DateTime.Now:dd/MM/yyyy HH:mm}");
        ls.Add(new string('-', colunas));
        ls.Add(Centro(r.Aprovado ? "TRANSACAO APROVADA" : "NAO APROVADA", colunas));
        if (simulado) ls.Add(Centro("*** SIMULADOR - NADA FOI COBRADO ***", colunas));
        // Lines end in a bare \n here; EscPos converts them to \r\n.
        return string.Join("\n", ls) + "\n";
    }

    /// <summary>
    /// Com and Sem are parallel: the character at an index in Com is replaced by the one at the
    /// same index in Sem, so both must keep the same length and order.
    /// </summary>
    const string Com = "áàâãäéèêëíìîïóòôõöúùûüçñÁÀÂÃÄÉÈÊËÍÌÎÏÓÒÔÕÖÚÙÛÜÇÑ";
    const string Sem = "aaaaaeeeeiiiiooooouuuucnAAAAAEEEEIIIIOOOOOUUUUCN";
    /// <summary>
    /// Characters not found in Com pass through unchanged.
    /// </summary>
    public static string SemAcento(string s) => new(s.Select(c => { var i = Com.IndexOf(c); return i < 0 ? c : Sem[i]; }).ToArray());

    /// <summary>
    /// Longer text is cut to w; shorter text gets half the spare width as left padding and none on
    /// the right, so "ABC" in 9 columns gets 3 leading spaces.
    /// </summary>
    static string Centro(string s, int w) => s.Length >= w ? s[..w] : new string(' ', (w - s.Length) / 2) + s;

    /// <summary>Bytes ESC/POS: reset, texto ASCII, avanço e corte parcial.</summary>
    public static byte[] EscPos(string texto)
    {
        // Texto é ASCII puro (sem acentos): só \n → \r\n e comandos ESC/POS em volta.
        // 1B 40 = reset · 0A 0A 0A = avanço · 1D 56 42 00 = corte parcial.
        var corpo = Encoding.ASCII.GetBytes(SemAcento(texto).Replace("\n", "\r\n"));
        return [.. new byte[] { 0x1B, 0x40 }, .. corpo, .. new byte[] { 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00 }];
    }

    /// <summary>Envia a via para a impressora térmica (RAW pelo spooler do Windows). false se a impressora
    /// falhou — a maquininha já cobrou, então falha de impressora NÃO vira pagamento recusado.</summary>
    public static (bool ok, string msg) Imprimir(string impressora, string texto)
    {
        // An empty printer name counts as success, so nothing is reported as a print failure.
        if (string.IsNullOrWhiteSpace(impressora))
            return (true, "Sem impressora configurada (a maquininha imprime a via dela).");
        if (!OperatingSystem.IsWindows()) return (false, "Impressão só no Windows.");
        try
        {
            // Exceptions, such as from the native calls, become a failure message.
            return Raw.Enviar(impressora, EscPos(texto)) ? (true, "Via do cliente impressa.")
                : (false, $"A impressora \"{impressora}\" não aceitou a impressão (papel? ligada?).");
        }
        catch (Exception e) { return (false, e.Message); }
    }

    static class Raw
    {
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool OpenPrinter(string nome, out IntPtr h, IntPtr padrao);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] static extern int StartDocPrinter(IntPtr h, int nivel, [In] DocInfo d);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr h, byte[] dados, int n, out int escritos);

        public static bool Enviar(string impressora, byte[] dados)
        {
            // When the printer cannot be opened there is no handle to close, so it returns before
            // the try.
            if (!OpenPrinter(impressora, out var h, IntPtr.Zero)) return false;
            // The finally closes the handle on every path after a successful open, including the
            // early return when the document cannot start.
            try
            {
                // Level 1 document info with datatype RAW makes the spooler pass the bytes to the
                // printer unchanged.
                if (StartDocPrinter(h, 1, new DocInfo { Nome = "GarleVex - comprovante", Tipo = "RAW" }) == 0) return false;
                StartPagePrinter(h);
                // Success needs the whole buffer written; the page and document are ended either
                // way.
                var ok = WritePrinter(h, dados, dados.Length, out var escritos) && escritos == dados.Length;
                EndPagePrinter(h);
                EndDocPrinter(h);
                return ok;
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>
        /// Sequential layout with Unicode strings matches the native document-info fields in order:
        /// name, output file, datatype; Saida stays null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DocInfo { public string? Nome; public string? Saida; public string? Tipo; }
    }
}
