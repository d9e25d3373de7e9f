/*
 * Keeps the agent's settings in a JSON file in a data folder and reads them back at startup.
 * Carregar falls back to defaults when the file is missing or cannot be read, and Salvar writes a
 * temporary file and then moves it over the original. Token is not serialized; it converts to and
 * from TokenCifrado, which on Windows holds the value protected by Dpapi at machine scope and
 * elsewhere holds the base64 of the UTF-8 text.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace GarleVex.PagamentoLocal;

/// <summary>Configuração do agente em config.json na pasta de dados (ProgramData no Windows).</summary>
public sealed class Config
{
    public string Central { get; set; } = "https://central.example/pagar/recebimentos/pos";
    /// <summary>
    /// Program maps these values to a terminal implementation; anything else gives the simulator.
    /// </summary>
    public string Modo { get; set; } = "simulador"; // simulador | plugpag | tef-simulado
    public string PortaCom { get; set; } = "COM5";
    /// <summary>Impressora térmica do Caixa (via do cliente) — vazia: a maquininha imprime.</summary>
    public string Impressora { get; set; } = "";
    public string NomeLoja { get; set; } = "";
    public int PortaPainel { get; set; } = 47833;
    public string? PinGestorHash { get; set; }
    public string? TokenCifrado { get; set; }

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// The environment variable, when set, wins over the platform default folder.
    /// </summary>
    public static string Pasta => Environment.GetEnvironmentVariable("GARLEVEX_PAGAMENTO_DADOS")
        ?? (OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarleVex", "PagamentoLocal")
            : Path.Combine(AppContext.BaseDirectory, "dados"));
    static string Arquivo => Path.Combine(Pasta, "config.json");

    public static Config Carregar()
    {
        try
        {
            // A JSON body of null deserialises to null, hence the fallback; any exception while
            // reading or parsing also yields a default Config.
            return File.Exists(Arquivo) ? (JsonSerializer.Deserialize<Config>(File.ReadAllText(Arquivo)) ?? new()) : new();
        }
        catch { return new(); }
    }

    public void Salvar()
    {
        // The folder is created first so the very first save succeeds.
        Directory.CreateDirectory(Pasta);
        var tmp = Arquivo + ".tmp";
        // Moving the finished temporary file over config.json with overwrite replaces it in one
        // step, so an interrupted write leaves the previous file in place.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, Arquivo, true);
    }

    /// <summary>Token protegido pelo DPAPI da máquina (só esta máquina abre o arquivo).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Token
    {
        get
        {
            // Null or empty TokenCifrado reads as no token.
            if (string.IsNullOrEmpty(TokenCifrado)) return null;
            var blob = Convert.FromBase64String(TokenCifrado);
            // On Windows the blob is unprotected first; if that fails, Dpapi throws
            // CryptographicException and the getter does not return.
            return System.Text.Encoding.UTF8.GetString(OperatingSystem.IsWindows() ? Dpapi.Abrir(blob) : blob);
        }
        set
        {
            // Setting null clears the stored value, which Agente uses after a 401.
            if (value is null) { TokenCifrado = null; return; }
            var blob = System.Text.Encoding.UTF8.GetBytes(value);
            TokenCifrado = Convert.ToBase64String(OperatingSystem.IsWindows() ? Dpapi.Fechar(blob) : blob);
        }
    }
}

internal static class Dpapi
{
    const int SEM_UI = 0x1, MAQUINA = 0x4;
    [StructLayout(LayoutKind.Sequential)] struct Blob { public int Tam; public IntPtr Dados; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref Blob entrada, string descricao, IntPtr entropia, IntPtr r, IntPtr p, int flags, out Blob saida);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref Blob entrada, IntPtr descricao, IntPtr entropia, IntPtr r, IntPtr p, int flags, out Blob saida);
    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr h);

    /// <summary>
    /// Pins the input so its address stays valid during the native call; the output buffer
    /// allocated by Windows is copied into a managed array and then released with LocalFree.
    /// </summary>
    static byte[] Rodar(byte[] d, bool fechar)
    {
        var pin = GCHandle.Alloc(d, GCHandleType.Pinned);
        try
        {
            var entrada = new Blob { Tam = d.Length, Dados = pin.AddrOfPinnedObject() };
            // Protecting uses the MAQUINA and SEM_UI flags; unprotecting passes only SEM_UI.
            var ok = fechar
                ? CryptProtectData(ref entrada, "RennoRo", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, MAQUINA | SEM_UI, out var saida)
                : CryptUnprotectData(ref entrada, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, SEM_UI, out saida);
            // SetLastError on the imports makes the Win32 error code available for the exception.
            if (!ok) throw new System.Security.Cryptography.CryptographicException(Marshal.GetLastWin32Error());
            var resultado = new byte[saida.Tam];
            Marshal.Copy(saida.Dados, resultado, 0, saida.Tam);
            LocalFree(saida.Dados);
            return resultado;
        }
        finally { pin.Free(); }
    }

    public static byte[] Fechar(byte[] d) => Rodar(d, true);
    public static byte[] Abrir(byte[] d) => Rodar(d, false);
}
