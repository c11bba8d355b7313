/*
 * Runs the NF-e, CT-e and NFS-e distribution services, the NFS-e event lookup and the NF-e
 * manifestation service end to end with the shared test certificate. Each test clears a company's
 * data folder through Suporte and writes documents numbered by NSU. It then pages through them
 * with ConsultarPorNsuAsync, passing the last NSU reached to get the next batch. The builders
 * produce just enough of each XML kind for the services to find the key, the parties and the
 * document type. The assertions cover page limits, end-of-queue answers, direction classification
 * and error entries.
 */
using System.Security.Cryptography.X509Certificates;
using rentaTra.Services;

namespace rentaTra.Agente.Tests;

// Serviços de NF-e, CT-e e NFS-e contra os substitutos da SEFAZ e do ADN (stubs/iniciar.sh),
// com documentos postos na pasta de dados de cada empresa de teste.
public class SefazTests
{
    private const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
    private const string NsCTe = "http://www.portalfiscal.inf.br/cte";
    private const string NsNFSe = "http://www.sped.fazenda.gov.br/nfse";
    private static X509Certificate2 Cert => Suporte.Certificado;

    /// <summary>
    /// Summary form of a note. The issuer CNPJ is the 14 characters starting at index 6 of the key.
    /// </summary>
    private static string ResNFe(string chave) =>
        $"<resNFe xmlns=\"{NsNFe}\" versao=\"1.01\"><chNFe>{chave}</chNFe><CNPJ>{chave.Substring(6, 14)}</CNPJ><xNome>EMITENTE</xNome>" +
        "<dhEmi>2026-01-05T10:00:00-03:00</dhEmi><tpNF>1</tpNF><vNF>10.00</vNF><cSitNFe>1</cSitNFe></resNFe>";

    /// <summary>
    /// Processed note with an authorization protocol, which the service treats as complete and
    /// names by its bare key.
    /// </summary>
    private static string ProcNFe(string chave) =>
        $"<nfeProc xmlns=\"{NsNFe}\" versao=\"4.00\"><NFe><infNFe Id=\"NFe{chave}\" versao=\"4.00\"><ide><nNF>7</nNF></ide></infNFe></NFe>" +
        $"<protNFe versao=\"4.00\"><infProt><chNFe>{chave}</chNFe><cStat>100</cStat></infProt></protNFe></nfeProc>";

    /// <summary>
    /// Holds only the key in Id and the issuer CNPJ, which is what direction classification by
    /// issuer relies on.
    /// </summary>
    private static string CteProc(string chave, string cnpjEmit) =>
        $"<cteProc xmlns=\"{NsCTe}\" versao=\"4.00\"><CTe><infCte Id=\"CTe{chave}\" versao=\"4.00\"><emit><CNPJ>{cnpjEmit}</CNPJ></emit></infCte></CTe></cteProc>";

    /// <summary>
    /// Carries both the provider CNPJ and the taker CNPJ, so direction can be decided from either
    /// side.
    /// </summary>
    private static string NFSe(string chave, string cnpjPrestador, string cnpjTomador) =>
        $"<NFSe xmlns=\"{NsNFSe}\" versao=\"1.00\"><infNFSe Id=\"NFS{chave}\"><nNFSe>1</nNFSe><DPS versao=\"1.00\"><infDPS>" +
        $"<prest><CNPJ>{cnpjPrestador}</CNPJ></prest><toma><CNPJ>{cnpjTomador}</CNPJ></toma></infDPS></DPS></infNFSe></NFSe>";

    [Fact]
    public async Task NFe_PaginaPorNsu_ParaNoLimiteNoMaxNsuENa137_ERecusaCnpjInvalido()
    {
        string cnpj = Suporte.Cnpj(11);
        Suporte.LimparEmpresa("nfe", cnpj);
        // 51 keys: 50 become summaries that fill the first page, and the 51st becomes a full note
        // whose cancellation summary follows as NSU 52.
        var chaves = Enumerable.Range(0, 51).Select(_ => Suporte.Chave(Suporte.Cnpj(91))).ToList();
        for (int i = 0; i < 50; i++) Suporte.PorDocumento("nfe", cnpj, $"{i + 1:D4}", ResNFe(chaves[i]));
        Suporte.PorDocumento("nfe", cnpj, "0051", ProcNFe(chaves[50]));
        // An event summary, which must come back as neither a full note nor a note summary.
        Suporte.PorDocumento("nfe", cnpj, "0052", $"<resEvento xmlns=\"{NsNFe}\" versao=\"1.01\"><chNFe>{chaves[50]}</chNFe><tpEvento>110111</tpEvento></resEvento>");
        var servico = new NFeServiceLote();

        // Uma página de 50 enche o limite: não pede a seguinte.
        var r1 = await servico.ConsultarPorNsuAsync(Cert, cnpj, "35", 0);
        // 138 means documents were found. Together with UltimoNsuAlcancado of 50, it shows that
        // exactly one page was fetched.
        Assert.Equal("138", r1.UltimoCStat);
        Assert.Equal(50, r1.Documentos.Count);
        Assert.Equal(50, r1.UltimoNsuAlcancado);
        Assert.True(r1.Documentos[0].EhResumo);
        // The tuple compares the first entry's NSU and key in a single assertion.
        Assert.Equal((1L, chaves[0]), (r1.Documentos[0].Nsu, r1.Documentos[0].Chave));

        // Do NSU 50: os dois restantes, e para no maxNSU.
        var r2 = await servico.ConsultarPorNsuAsync(Cert, cnpj, "35", 50);
        Assert.Equal(new long[] { 51, 52 }, r2.Documentos.Select(d => d.Nsu));
        Assert.True(r2.Documentos[0].EhNotaCompleta);
        // A full note is named by its bare key.
        Assert.Equal(chaves[50], r2.Documentos[0].NomeArquivo);
        Assert.False(r2.Documentos[1].EhNotaCompleta || r2.Documentos[1].EhResumo);
        Assert.Equal(52, r2.UltimoNsuAlcancado);

        // Fim da fila: 137, nada novo, NSU parado.
        var r3 = await servico.ConsultarPorNsuAsync(Cert, cnpj, "35", 52);
        Assert.Equal("137", r3.UltimoCStat);
        Assert.Empty(r3.Documentos);
        Assert.Equal(52, r3.UltimoNsuAlcancado);

        // Um documento recebido há mais de 90 dias não vem, mas a 137 traz o NSU dele, que fica guardado.
        File.SetLastWriteTime(Suporte.PorDocumento("nfe", cnpj, "0053", ResNFe(Suporte.Chave(Suporte.Cnpj(91)))), DateTime.Now.AddDays(-100));
        Assert.Equal(53, (await servico.ConsultarPorNsuAsync(Cert, cnpj, "35", 52)).UltimoNsuAlcancado);

        // Outro cStat vira uma entrada de erro e não avança o NSU.
        var r4 = await servico.ConsultarPorNsuAsync(Cert, "11222333000100", "35", 7);
        var erro = Assert.Single(r4.Documentos);
        Assert.False(erro.Sucesso);
        Assert.StartsWith("489 - ", erro.Erro);
        Assert.Equal(7, r4.UltimoNsuAlcancado);
    }

    [Fact]
    public async Task CTe_PaginaPorNsu_EClassificaDirecaoPeloEmitenteOuPelaChave()
    {
        string cnpj = Suporte.Cnpj(12), outro = Suporte.Cnpj(92);
        // Both keys use model 57. One key is issued by the company itself and the other by a
        // different CNPJ.
        string chaveEmitida = Suporte.Chave(cnpj, "57"), chaveRecebida = Suporte.Chave(outro, "57");
        Suporte.LimparEmpresa("cte", cnpj);
        Suporte.PorDocumento("cte", cnpj, "1", CteProc(chaveEmitida, cnpj));
        Suporte.PorDocumento("cte", cnpj, "2", CteProc(chaveRecebida, outro));
        // The event has no emit element, so its direction can only come from the issuer CNPJ
        // inside its key.
        Suporte.PorDocumento("cte", cnpj, "3", $"<procEventoCTe xmlns=\"{NsCTe}\" versao=\"4.00\"><eventoCTe><infEvento>" +
            $"<chCTe>{chaveEmitida}</chCTe><tpEvento>110110</tpEvento></infEvento></eventoCTe></procEventoCTe>");

        var r = await new CTeServiceLote().ConsultarPorNsuAsync(Cert, cnpj, "35", 0);

        Assert.Equal("138", r.UltimoCStat);
        Assert.Equal(3, r.UltimoNsuAlcancado);
        // The event carries the key of the CT-e it refers to, so the key list repeats the emitted
        // one.
        Assert.Equal(new[] { chaveEmitida, chaveRecebida, chaveEmitida }, r.Documentos.Select(d => d.Chave));
        Assert.Equal(new[] { true, true, false }, r.Documentos.Select(d => d.EhDocumentoCompleto));
        Assert.True(r.Documentos[2].EhEvento);
        Assert.Equal(new[] { "EMITIDOS", "RECEBIDOS", "EMITIDOS" },
            r.Documentos.Select(d => CTeServiceLote.ClassificarDirecao(d.Xml, cnpj)));
        // Evento de CT-e de outro emitente (pela chave), XML vazio e CNPJ incompleto: Recebidos.
        Assert.Equal("RECEBIDOS", CTeServiceLote.ClassificarDirecao(r.Documentos[2].Xml, outro.Substring(0, 8) + "000100"));
        Assert.Equal("RECEBIDOS", CTeServiceLote.ClassificarDirecao("", cnpj));
        Assert.Equal("RECEBIDOS", CTeServiceLote.ClassificarDirecao(r.Documentos[0].Xml, cnpj.Substring(0, 13)));

        var fim = await new CTeServiceLote().ConsultarPorNsuAsync(Cert, cnpj, "35", 3);
        Assert.Equal("137", fim.UltimoCStat);
        Assert.Empty(fim.Documentos);

        // Recebido há mais de 90 dias: não vem, e a 137 leva o NSU adiante.
        File.SetLastWriteTime(Suporte.PorDocumento("cte", cnpj, "4", CteProc(Suporte.Chave(outro, "57"), outro)), DateTime.Now.AddDays(-100));
        Assert.Equal(4, (await new CTeServiceLote().ConsultarPorNsuAsync(Cert, cnpj, "35", 3)).UltimoNsuAlcancado);
    }

    [Fact]
    public async Task NFSe_PaginaAte404_ClassificaDirecao_ConsultaEventos()
    {
        string cnpj = Suporte.Cnpj(13), outro = Suporte.Cnpj(93);
        // Chave de 50 dígitos: município, ambiente, tipo de inscrição, CNPJ do emitente e o resto sorteado.
        string chave1 = "355030821" + cnpj + "000" + Suporte.Chave(cnpj).Substring(20);
        string chave2 = "355030821" + outro + "000" + Suporte.Chave(outro).Substring(20);
        Suporte.LimparEmpresa("nfse", cnpj);
        Suporte.PorDocumento("nfse", cnpj, "1", NFSe(chave1, cnpj, outro));
        Suporte.PorDocumento("nfse", cnpj, "2", NFSe(chave2, outro, cnpj));
        Suporte.PorDocumento("nfse", cnpj, "3", $"<evento xmlns=\"{NsNFSe}\" versao=\"1.00\"><infEvento><pedRegEvento><infPedReg>" +
            $"<chNFSe>{chave1}</chNFSe><e101101><xDesc>Cancelamento de NFS-e</xDesc></e101101></infPedReg></pedRegEvento></infEvento></evento>");
        var servico = new NFSeService();

        // The NFS-e call takes no state code. Paging ends on HTTP 404 from the service rather than
        // on a cStat.
        var r = await servico.ConsultarPorNsuAsync(Cert, cnpj, 0);

        Assert.Equal(404, r.UltimoHttpStatus);
        Assert.Equal(3, r.UltimoNsuAlcancado);
        Assert.Equal(new long[] { 1, 2, 3 }, r.Documentos.Select(d => d.Nsu));
        Assert.All(r.Documentos, d => Assert.True(d.Sucesso));
        Assert.Equal(new[] { chave1, chave2, chave1 }, r.Documentos.Select(d => d.ChaveAcesso));
        // The third entry is the cancellation event. It is typed EVENTO and carries the note's
        // key.
        Assert.Equal("EVENTO", r.Documentos[2].TipoDocumento);
        // Only the two notes are classified. The provider side reads EMITIDAS and the taker side
        // reads RECEBIDAS.
        Assert.Equal(new[] { "EMITIDAS", "RECEBIDAS" },
            r.Documentos.Take(2).Select(d => NFSeService.ClassificarDirecao(d.Xml!, cnpj)));

        // Starting from NSU 3 nothing is left, and the NSU stays where it was.
        var fim = await servico.ConsultarPorNsuAsync(Cert, cnpj, 3);
        Assert.Empty(fim.Documentos);
        Assert.Equal(3, fim.UltimoNsuAlcancado);

        // Events for one key are fetched directly rather than through the NSU queue. The third
        // tuple item is ignored.
        var (sucesso, xmls, _) = await servico.ConsultarEventosAsync(Cert, chave1);
        Assert.True(sucesso);
        Assert.Contains("e101101", Assert.Single(xmls));

        // A rejected CNPJ gives HTTP 400 and a single failed entry, not an exception.
        var recusada = await servico.ConsultarPorNsuAsync(Cert, "11222333000100", 0);
        Assert.Equal(400, recusada.UltimoHttpStatus);
        Assert.False(Assert.Single(recusada.Documentos).Sucesso);
    }

    [Fact]
    public async Task Manifestacao_RegistraCienciaEConfirmacao_EFalhaSemChaveValidaOuChavePrivada()
    {
        // A new key on every run, so the first registration is not treated as a repeat of an
        // earlier run.
        string chave = Suporte.Chave(Suporte.Cnpj(94));
        var servico = new NFeManifestacaoService();

        // O evento só é aceito com a assinatura conferida; a SEFAZ responde o lote (128) com cada evento
        // dentro, e vale o cStat do evento.
        var ciencia = await servico.RegistrarCienciaAsync(Cert, chave, Suporte.CnpjTeste);
        Assert.True(ciencia.Sucesso, ciencia.Erro);
        Assert.Equal("135", ciencia.CStat);
        // Confirmation is a different event type, so it also succeeds after the acknowledgement on
        // the same key.
        Assert.True((await servico.RegistrarConfirmacaoAsync(Cert, chave, Suporte.CnpjTeste)).Sucesso);
        // A repetição é recusada pela SEFAZ (573), o que o serviço trata como já feito.
        Assert.True((await servico.RegistrarCienciaAsync(Cert, chave, Suporte.CnpjTeste)).Sucesso);
        // Nota de 2024: lote processado (128), evento recusado por prazo (596).
        var foraDoPrazo = await servico.RegistrarCienciaAsync(Cert, chave.Substring(0, 2) + "2401" + chave.Substring(6), Suporte.CnpjTeste);
        Assert.False(foraDoPrazo.Sucesso);
        Assert.Equal("596", foraDoPrazo.CStat);

        // Dropping the first digit leaves 43, and the error message states that length.
        var curta = await servico.RegistrarCienciaAsync(Cert, chave.Substring(1), Suporte.CnpjTeste);
        Assert.Equal("Chave de acesso inválida (43 dígitos).", curta.Erro);
        // A copy built from RawData holds only the public certificate, so nothing can be signed.
        // The call fails without any CStat being set.
        var semChave = await servico.RegistrarCienciaAsync(new X509Certificate2(Cert.RawData), chave, Suporte.CnpjTeste);
        Assert.False(semChave.Sucesso);
        Assert.Null(semChave.CStat);
    }
}
