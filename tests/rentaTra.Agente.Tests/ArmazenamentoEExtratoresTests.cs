/*
 * These tests check file storage and the XML readers against fixed inline samples.
 * ArmazenamentoLocalService runs in a fresh temp folder that is deleted in finally.
 * NotaResumoExtractor and EventoExtractor get minimal NF-e, CT-e, national NFS-e and event
 * documents, and every expected value is read straight from those literals. The key Chave is
 * shared by the storage test, the event samples and the file-name checks.
 */
using rentaTra.Agente.Services;

namespace rentaTra.Agente.Tests;

public class ArmazenamentoEExtratoresTests
{
    /// <summary>
    /// The key is 44 digits long. The event samples embed it, and MontarNomeArquivo results are
    /// expected to start with it.
    /// </summary>
    private const string Chave = "35260111222333000181550010000001231000001234";

    /// <summary>
    /// dhEmi carries a -03:00 offset, yet the NFe test expects 23:30 on 31 January. So the reader
    /// must keep the written clock time and not convert it to another zone.
    /// </summary>
    private const string NFe = "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe><ide><nNF>123</nNF><dhEmi>2026-01-31T23:30:00-03:00</dhEmi></ide>"
        + "<emit><CNPJ>11222333000181</CNPJ><xNome>Emitente SA</xNome></emit><dest><CPF>12345678909</CPF><xNome>Fulano</xNome></dest>"
        + "<total><ICMSTot><vNF>1500.50</vNF></ICMSTot><IBSCBSTot><vBCIBSCBS>1400.00</vBCIBSCBS><gIBS><gIBSUF><vIBSUF>1.00</vIBSUF></gIBSUF><vIBS>1.40</vIBS></gIBS>"
        + "<gCBS><vCBS>12.60</vCBS></gCBS></IBSCBSTot><ISTot><vIS>3.00</vIS></ISTot></total></infNFe></NFe></nfeProc>";

    private const string CTe = "<cteProc xmlns=\"http://www.portalfiscal.inf.br/cte\"><CTe><infCte><ide><nCT>77</nCT><dhEmi>2025-12-05T08:00:00-03:00</dhEmi></ide>"
        + "<emit><CNPJ>99888777000166</CNPJ><xNome>Transportadora</xNome></emit><rem><CNPJ>11222333000181</CNPJ><xNome>Remetente</xNome></rem>"
        + "<vPrest><vTPrest>250.00</vTPrest></vPrest></infCte></CTe></cteProc>";

    private const string NFSe = "<NFSe xmlns=\"http://www.sped.fazenda.gov.br/nfse\"><infNFSe><nNFSe>45</nNFSe><emit><CNPJ>55666777000188</CNPJ><xNome>Prestador</xNome></emit>"
        + "<valores><vLiq>980.00</vLiq></valores><IBSCBS><valores><vBC>1000.00</vBC></valores><totCIBS><gIBS><vIBSTot>1.00</vIBSTot></gIBS><gCBS><vCBS>9.00</vCBS></gCBS></totCIBS></IBSCBS>"
        + "<DPS><infDPS><dhEmi>2026-02-01T09:00:00-03:00</dhEmi><toma><CNPJ>11222333000181</CNPJ><xNome>Tomador</xNome></toma>"
        + "<valores><vServPrest><vServ>1000.00</vServ></vServPrest></valores></infDPS></DPS></infNFSe></NFSe>";

    /// <summary>
    /// Only tpEvento and nSeqEvento vary between calls, so two events for the same key can differ
    /// only by their sequence. The description sits in detEvento/descEvento.
    /// </summary>
    private static string EventoNFe(string tp, string seq) =>
        $"<procEventoNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><evento><infEvento><chNFe>{Chave}</chNFe><dhEvento>2026-03-10T11:00:00-03:00</dhEvento>"
        + $"<tpEvento>{tp}</tpEvento><nSeqEvento>{seq}</nSeqEvento><detEvento><descEvento>Carta de Correcao</descEvento></detEvento></infEvento></evento>"
        + $"<retEvento><infEvento><tpEvento>{tp}</tpEvento><xEvento>Registrado</xEvento></infEvento></retEvento></procEventoNFe>";

    [Fact]
    public void Armazenamento_XmlEPdfFicamLadoALadoNaPastaDoMes()
    {
        // The Guid in "N" format gives each run its own folder, so repeated or parallel runs do
        // not share files.
        var pastaBase = Path.Combine(Path.GetTempPath(), "rentaTraTeste_" + Guid.NewGuid().ToString("N"));
        try
        {
            var arm = new ArmazenamentoLocalService(pastaBase);
            var data = new DateTime(2026, 1, 31, 23, 30, 0);

            var xml = arm.Salvar("11222333000181", "NFE", Chave, NFe, "NOTAS", dataReferencia: data);
            var pdf = arm.SalvarBinario("11222333000181", "NFE", Chave, new byte[] { 1, 2 }, "pdf", "NOTAS", dataReferencia: data);
            // With no dataReferencia and an extra RECEBIDAS level, the expected path has no month
            // folder. The given name's .xml is replaced by the pdf extension, so nota.xml becomes
            // nota.pdf.
            var pdfNomeComExtensao = arm.SalvarBinario("11222333000181", "NFSE", "nota.xml", new byte[] { 3 }, "pdf", "NOTAS", "RECEBIDAS");

            // XML and PDF for the same key land in one yyyy-MM folder taken from dataReferencia.
            // The date 31 January 2026 gives 2026-01.
            var pasta = Path.Combine(pastaBase, "11222333000181", "NFE", "NOTAS", "2026-01");
            Assert.Equal(Path.Combine(pasta, Chave + ".xml"), xml);
            Assert.Equal(Path.Combine(pasta, Chave + ".pdf"), pdf);
            Assert.Equal(NFe, File.ReadAllText(xml));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(pdf));
            Assert.Equal(Path.Combine(pastaBase, "11222333000181", "NFSE", "NOTAS", "RECEBIDAS", "nota.pdf"), pdfNomeComExtensao);
        }
        finally { Directory.Delete(pastaBase, true); }
    }

    [Fact]
    public void DeNFe_LeEmitenteDestinatarioTotaisEIbsCbs()
    {
        var r = NotaResumoExtractor.DeNFe(NFe)!;

        Assert.Equal(new DateTime(2026, 1, 31, 23, 30, 0), r.DataEmissao);
        Assert.Equal(("Emitente SA", "11222333000181"), (r.NomeEmitente, r.CnpjEmitente));
        Assert.Equal(("Fulano", "12345678909"), (r.NomeDestinatario, r.CnpjDestinatario));
        Assert.Equal("123", r.NumeroNota);
        // vIBS must be 1.40 from gIBS, not the 1.00 of gIBSUF nested inside it. The base 1400
        // comes from vBCIBSCBS and the 3.00 from ISTot/vIS.
        Assert.Equal(new decimal?[] { 1500.50m, 1400m, 1.40m, 12.60m, 3m }, new[] { r.ValorTotal, r.ValorBcIbsCbs, r.ValorIbs, r.ValorCbs, r.ValorIs });
    }

    [Fact]
    public void DeCTe_SemDestinatarioUsaRemetente()
    {
        var r = NotaResumoExtractor.DeCTe(CTe)!;

        Assert.Equal(new DateTime(2025, 12, 5, 8, 0, 0), r.DataEmissao);
        Assert.Equal(("Transportadora", "99888777000166"), (r.NomeEmitente, r.CnpjEmitente));
        // The CTe sample has a rem element but no dest, so the recipient fields must come from the
        // sender.
        Assert.Equal(("Remetente", "11222333000181"), (r.NomeDestinatario, r.CnpjDestinatario));
        Assert.Equal("77", r.NumeroNota);
        Assert.Equal(250m, r.ValorTotal);
    }

    [Fact]
    public void DeNFSe_LeLayoutNacional()
    {
        var r = NotaResumoExtractor.DeNFSe(NFSe)!;

        Assert.Equal(new DateTime(2026, 2, 1, 9, 0, 0), r.DataEmissao);
        Assert.Equal(("Prestador", "55666777000188"), (r.NomeEmitente, r.CnpjEmitente));
        Assert.Equal(("Tomador", "11222333000181"), (r.NomeDestinatario, r.CnpjDestinatario));
        Assert.Equal("45", r.NumeroNota);
        // ValorTotal is the net vLiq of 980, not the 1000 vServ. The value 1000 appears as both
        // vBC and vServ here, so this sample does not tell which one feeds ValorBcIbsCbs. The date
        // comes from DPS/infDPS/dhEmi.
        Assert.Equal(new decimal?[] { 980m, 1000m, 1m, 9m }, new[] { r.ValorTotal, r.ValorBcIbsCbs, r.ValorIbs, r.ValorCbs });
    }

    [Fact]
    public void Extratores_XmlInvalidoOuDeOutroTipo_DaoNull()
    {
        // The cases are truncated XML, a valid NF-e given to the CT-e reader, an empty string,
        // text that is not XML, and a note that is not an event. Each must give null rather than
        // throw.
        Assert.Null(NotaResumoExtractor.DeNFe("<nfeProc><infNFe>"));
        Assert.Null(NotaResumoExtractor.DeCTe(NFe));
        Assert.Null(NotaResumoExtractor.DeNFSe(""));
        Assert.Null(EventoExtractor.Ler("não é xml"));
        Assert.Null(EventoExtractor.Ler(NFe));
    }

    [Fact]
    public void Evento_CartaDeCorrecaoReconhecidaEDoisEventosComNomesDistintos()
    {
        var primeiro = EventoExtractor.Ler(EventoNFe("110110", "1"))!;
        var segundo = EventoExtractor.Ler(EventoNFe("110110", "2"))!;
        // This is a bare resEvento summary, not a procEventoNFe. Its date must come from dhRecbto
        // and its description from the root-level xEvento.
        var cancelamento = EventoExtractor.Ler($"<resEvento><chNFe>{Chave}</chNFe><tpEvento>110111</tpEvento><nSeqEvento>1</nSeqEvento>"
            + "<xEvento>Cancelamento</xEvento><dhRecbto>2026-04-01T08:00:02-03:00</dhRecbto></resEvento>")!;

        Assert.True(primeiro.EhCartaCorrecao);
        Assert.Equal("Carta de Correcao", primeiro.DescricaoEvento);
        Assert.Equal(new DateTime(2026, 3, 10, 11, 0, 0), primeiro.DataEvento);
        // The same key and type with sequence 1 and 2 must give different file names, so saving
        // the second event does not overwrite the first.
        Assert.NotEqual(primeiro.MontarNomeArquivo(Chave), segundo.MontarNomeArquivo(Chave));
        Assert.StartsWith(Chave, primeiro.MontarNomeArquivo(Chave));

        Assert.False(cancelamento.EhCartaCorrecao);
        Assert.Equal("Cancelamento", cancelamento.DescricaoEvento);
        Assert.Equal(new DateTime(2026, 4, 1, 8, 0, 2), cancelamento.DataEvento);
        Assert.NotEqual(primeiro.MontarNomeArquivo(Chave), cancelamento.MontarNomeArquivo(Chave));
    }
}
