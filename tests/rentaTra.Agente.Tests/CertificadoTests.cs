/*
 * These tests exercise the test certificate held by Suporte. CertificadoStore keeps it under a
 * token until Remover, and ValidarCertificado reports name and validity or refuses a copy without
 * a private key. FormProControl's private lookup, reached by reflection, must match companies by
 * the first eight CNPJ digits.
 */
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Caching.Memory;
using rentaTra.Services;

namespace rentaTra.Agente.Tests;

// O certificado de teste (stubs/certificado.sh 11222333000181) pelas chamadas públicas de
// CertificadoStore e NFeService e pela regra da raiz do CNPJ do Modo Pro.
public class CertificadoTests
{
    [Fact]
    public void Armazenar_GuardaPorToken_AteRemover()
    {
        var store = new CertificadoStore(new MemoryCache(new MemoryCacheOptions()));
        var info = store.Armazenar(new X509Certificate2(Suporte.Certificado));

        Assert.Equal(Suporte.CnpjTeste, info.Cnpj);
        Assert.Equal("EMPRESA TESTE:" + Suporte.CnpjTeste, info.Nome);
        Assert.Equal(Suporte.Certificado.Thumbprint, store.ObterCert(info.Token)!.Thumbprint);
        Assert.Same(info, store.ObterInfo(info.Token));

        store.Remover(info.Token);
        Assert.Null(store.ObterCert(info.Token));
        Assert.Null(store.ObterInfo(info.Token));
    }

    [Fact]
    public async Task ValidarCertificado_DaNomeEValidade_OuRecusaSemChavePrivada()
    {
        var servico = new NFeService();
        var (nome, validade, erro) = await servico.ValidarCertificado(Suporte.Certificado);
        Assert.Null(erro);
        Assert.Equal("EMPRESA TESTE:" + Suporte.CnpjTeste, nome);
        Assert.Equal($"Até {Suporte.Certificado.NotAfter:dd/MM/yyyy}", validade);

        // RawData holds only the public certificate, so the copy built from it carries no private
        // key.
        var semChave = await servico.ValidarCertificado(new X509Certificate2(Suporte.Certificado.RawData));
        Assert.Equal("Certificado sem chave privada.", semChave.Erro);
    }

    [Theory]
    [InlineData("11.222.333/0002-62", true)]   // filial usa o certificado da matriz
    [InlineData("11222334000100", false)]      // outra raiz
    [InlineData("1122233", false)]             // menos de 8 dígitos
    public void CertificadoDaEmpresa_ProcuraPelaRaizDoCnpj(string cnpjEmpresa, bool encontra)
    {
        // If the private method is renamed or its parameters change, GetMethod returns null and
        // the test fails at Invoke.
        var encontrar = typeof(FormProControl).GetMethod("EncontrarCertificadoParaCnpj", BindingFlags.NonPublic | BindingFlags.Static)!;
        var achado = (CertificadoStore.CertInfo?)encontrar.Invoke(null, new object[] { CertificadoStore.ListarDisponiveis(), cnpjEmpresa });
        // achado is null when nothing matches, so achado?.Cnpj is null and the comparison gives
        // false.
        Assert.Equal(encontra, achado?.Cnpj == Suporte.CnpjTeste);
    }
}
