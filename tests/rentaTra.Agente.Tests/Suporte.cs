using System.Security.Cryptography.X509Certificates;

namespace rentaTra.Agente.Tests;

/// <summary>
/// Apoio comum dos testes: a pasta de dados dos servidores substitutos (stubs/iniciar.sh),
/// documentos por empresa e o certificado de teste (stubs/certificado.sh 11222333000181).
/// </summary>
public static class Suporte
{
    public const string CnpjTeste = "11222333000181";

    private static readonly Random Sorteio = new();
    private static X509Certificate2? _certificado;

    public static string PastaDados => Path.Combine(Path.GetTempPath(), "rentatra-servidores");

    /// <summary>Certificado de teste com chave privada, do repositório My do usuário.</summary>
    public static X509Certificate2 Certificado => _certificado ??= BuscarCertificado();

    /// <summary>CNPJ válido da mesma raiz do certificado de teste (11222333), com a filial dada.</summary>
    public static string Cnpj(int filial)
    {
        string cnpj = "11222333" + filial.ToString("D4");
        for (int n = 12; n <= 13; n++)
        {
            int soma = 0;
            for (int i = 0; i < n; i++) soma += (cnpj[i] - '0') * ((n - 1 - i) % 8 + 2);
            cnpj += soma % 11 < 2 ? 0 : 11 - soma % 11;
        }
        return cnpj;
    }

    /// <summary>Chave de acesso de 44 dígitos nova a cada chamada (UF 35, emitente, modelo 55 NF-e ou 57 CT-e).</summary>
    public static string Chave(string cnpjEmitente, string modelo = "55") =>
        "35" + DateTime.Now.ToString("yyMM") + cnpjEmitente + modelo + "001" + Digitos(9) + "1" + Digitos(8) + "0";

    /// <summary>Põe um documento da empresa (tipo: nfe, cte ou nfse); o NSU é a posição do nome na pasta.</summary>
    public static string PorDocumento(string tipo, string cnpj, string nome, string xml)
    {
        string pasta = Path.Combine(PastaDados, tipo, cnpj);
        Directory.CreateDirectory(pasta);
        string caminho = Path.Combine(pasta, nome.EndsWith(".xml") ? nome : nome + ".xml");
        File.WriteAllText(caminho, xml);
        return caminho;
    }

    /// <summary>Apaga os documentos da empresa daquele tipo.</summary>
    public static void LimparEmpresa(string tipo, string cnpj)
    {
        string pasta = Path.Combine(PastaDados, tipo, cnpj);
        if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
    }

    private static string Digitos(int n)
    {
        lock (Sorteio) return string.Concat(Enumerable.Range(0, n).Select(_ => Sorteio.Next(10)));
    }

    private static X509Certificate2 BuscarCertificado()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Cast<X509Certificate2>()
            .FirstOrDefault(c => c.HasPrivateKey && c.Subject.Contains(CnpjTeste))
            ?? throw new InvalidOperationException($"Certificado de teste {CnpjTeste} ausente: rode stubs/certificado.sh {CnpjTeste}.");
    }
}
