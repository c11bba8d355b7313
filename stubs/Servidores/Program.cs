// Substituto local dos servidores externos que o agente chama (SEFAZ NF-e/CT-e, ADN da NFS-e, rentaTra.Api e Google), em 127.0.0.1:443, escolhidos pelo cabeçalho Host.
// Uso: Servidores <pasta com servidor.crt e servidor.key>. Os documentos ficam em <temp>/rentatra-servidores.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Server.Kestrel.Https;

string pastaCerts = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "certs");
string pastaDados = Documentos.PastaDados;
Directory.CreateDirectory(pastaDados);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(h =>
{
    h.ServerCertificate = X509Certificate2.CreateFromPemFile(
        Path.Combine(pastaCerts, "servidor.crt"), Path.Combine(pastaCerts, "servidor.key"));
    // Os serviços mandam o certificado da empresa; aceito sem validar a cadeia.
    h.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
    h.AllowAnyClientCertificate();
})));

var app = builder.Build();
Sefaz.Mapear(app, pastaDados);
Adn.Mapear(app, pastaDados);
RentatraApi.Mapear(app, pastaDados);
GoogleStandIn.Mapear(app, pastaDados);
app.Run();

/// <summary>
/// Documentos XML postos na pasta de dados: tipo/CNPJ/*.xml, NSU = posição na ordem dos nomes (1..n).
/// </summary>
public static class Documentos
{
    public static string PastaDados => Path.Combine(Path.GetTempPath(), "rentatra-servidores");

    public record Documento(long Nsu, string Caminho, XElement Raiz);

    public static List<Documento> Listar(string pastaDados, string tipo, string cnpj)
    {
        string pasta = Path.Combine(pastaDados, tipo, cnpj);
        if (!Directory.Exists(pasta)) return new();
        var arquivos = Directory.GetFiles(pasta, "*.xml");
        Array.Sort(arquivos, StringComparer.Ordinal);
        return arquivos.Select((a, i) => new Documento(i + 1, a, XDocument.Load(a).Root!)).ToList();
    }

    /// <summary>Conteúdo do arquivo em gzip + base64, como os serviços reais mandam.</summary>
    public static string Compactar(string caminho)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal))
        {
            var bytes = File.ReadAllBytes(caminho);
            gz.Write(bytes, 0, bytes.Length);
        }
        return Convert.ToBase64String(ms.ToArray());
    }

    public static string? Valor(XElement raiz, string nome)
        => raiz.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == nome)?.Value;

    public static string Digitos(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>14 dígitos, não todos iguais, com os dois dígitos verificadores certos.</summary>
    public static bool CnpjValido(string? cnpj)
    {
        if (cnpj == null || cnpj.Length != 14 || !cnpj.All(char.IsDigit) || cnpj.Distinct().Count() == 1) return false;
        int Dv(int n)
        {
            int soma = 0;
            for (int i = 0; i < n; i++) soma += (cnpj[i] - '0') * ((n - 1 - i) % 8 + 2);
            int r = soma % 11;
            return r < 2 ? 0 : 11 - r;
        }
        return Dv(12) == cnpj[12] - '0' && Dv(13) == cnpj[13] - '0';
    }

    public static string Agora() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

    public static async Task<string> LerCorpo(HttpRequest r)
    {
        using var leitor = new StreamReader(r.Body, Encoding.UTF8);
        return await leitor.ReadToEndAsync();
    }
}
