/*
 * Checks the PDF generators for NF-e, CT-e, NFS-e and correction letters, using XML built in
 * memory. Each builder assembles one document as a string. A generator passes when its output
 * starts with the four PDF signature bytes. The last theory feeds truncated or wrong-kind XML to
 * each generator and expects an empty array instead of an exception. DacteService also reports its
 * reason through an out parameter.
 */
using System.Text;
using rentaTra.Services;

namespace rentaTra.Agente.Tests;

public class PdfTests
{
    /// <summary>
    /// The 44-digit access key shared by the NF-e, by both correction letters, and by the NF-e
    /// reference inside the CT-e.
    /// </summary>
    const string Chave = "35240512345678000195550010000001231123456789";

    static string NFe()
    {
        // A single item with ICMS00 values and a description long enough to need wrapping in the
        // item table.
        var det = "<det nItem=\"1\"><prod><cProd>P1</cProd><xProd>PRODUTO 1 COM DESCRICAO LONGA PARA QUEBRAR A LINHA DA TABELA</xProd>"
            + "<NCM>84713012</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>1.0000</qCom><vUnCom>10.00</vUnCom><vProd>10.00</vProd></prod>"
            + "<imposto><ICMS><ICMS00><orig>0</orig><CST>00</CST><vBC>10.00</vBC><pICMS>18.00</pICMS><vICMS>1.80</vICMS></ICMS00></ICMS></imposto></det>";
        // A minimal but complete nfeProc: identification, issuer with address, recipient
        // identified by CPF, one item, totals, transport, additional info, and an authorization
        // protocol with the same key.
        return "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe Id=\"NFe" + Chave + "\">"
            + "<ide><natOp>VENDA</natOp><serie>1</serie><nNF>123</nNF><dhEmi>2024-05-10T14:30:00-03:00</dhEmi><tpNF>1</tpNF><tpAmb>2</tpAmb></ide>"
            + "<emit><CNPJ>12345678000195</CNPJ><xNome>EMITENTE TESTE LTDA</xNome><enderEmit><xLgr>RUA A</xLgr><nro>1</nro><xMun>SAO PAULO</xMun><UF>SP</UF></enderEmit><IE>123</IE></emit>"
            + "<dest><CPF>12345678901</CPF><xNome>CLIENTE</xNome></dest>" + det
            + "<total><ICMSTot><vBC>10.00</vBC><vICMS>1.80</vICMS><vProd>10.00</vProd><vNF>10.00</vNF></ICMSTot></total>"
            + "<transp><modFrete>9</modFrete></transp><infAdic><infCpl>OBS</infCpl></infAdic></infNFe></NFe>"
            + "<protNFe><infProt><chNFe>" + Chave + "</chNFe><dhRecbto>2024-05-10T14:31:00-03:00</dhRecbto><nProt>135240000123456</nProt></infProt></protNFe></nfeProc>";
    }

    /// <summary>
    /// Builds a correction-letter event for either model. tpEvento can be overridden to produce a
    /// different event type for the negative theory.
    /// </summary>
    static string CCe(bool cte, string tpEvento = "110110")
    {
        // The tuple picks the root, event, return and key element names for each model. The CT-e
        // variant nests structured correction fields in evCCeCTe, while the NF-e variant carries
        // free text in xCorrecao.
        var (raiz, evento, ret, ch, correcao) = cte
            ? ("procEventoCTe", "eventoCTe", "retEventoCTe", "chCTe",
               "<evCCeCTe><descEvento>Carta de Correcao</descEvento><infCorrecao><grupoAlterado>compl</grupoAlterado><campoAlterado>xObs</campoAlterado>"
               + "<valorAlterado>NOVO TEXTO</valorAlterado><nroItemAlterado>1</nroItemAlterado></infCorrecao><xCondUso>Condicao</xCondUso></evCCeCTe>")
            : ("procEventoNFe", "evento", "retEvento", "chNFe",
               "<descEvento>Carta de Correcao</descEvento><xCorrecao>Onde se le A, leia-se B.</xCorrecao><xCondUso>Condicao</xCondUso>");
        // Same skeleton for both models: the event data with key, type and sequence, followed by
        // the registration return with its protocol.
        return $"<{raiz}><{evento}><infEvento><tpAmb>1</tpAmb><CNPJ>12345678000195</CNPJ><{ch}>{Chave}</{ch}><dhEvento>2024-05-11T09:00:00-03:00</dhEvento>"
            + $"<tpEvento>{tpEvento}</tpEvento><nSeqEvento>1</nSeqEvento><detEvento>{correcao}</detEvento></infEvento></{evento}>"
            + $"<{ret}><infEvento><dhRegEvento>2024-05-11T09:00:05-03:00</dhRegEvento><nProt>135240000999888</nProt></infEvento></{ret}></{raiz}>";
    }

    /// <summary>
    /// The CT-e key is a parameter so that a test can pass an empty one and reach the missing-key
    /// path. The NF-e key appears separately as a referenced document.
    /// </summary>
    static string CteProc(string chave) =>
        $"<cteProc xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"4.00\"><CTe><infCte Id=\"CTe{chave}\" versao=\"4.00\">"
        + "<ide><CFOP>5353</CFOP><natOp>PRESTACAO DE SERVICO DE TRANSPORTE</natOp><mod>57</mod><serie>1</serie><nCT>10</nCT><dhEmi>2024-05-10T10:00:00-03:00</dhEmi>"
        + "<tpAmb>2</tpAmb><tpCTe>0</tpCTe><modal>01</modal><tpServ>0</tpServ><xMunIni>SAO PAULO</xMunIni><UFIni>SP</UFIni><xMunFim>CAMPINAS</xMunFim><UFFim>SP</UFFim><toma3><toma>0</toma></toma3></ide>"
        + "<emit><CNPJ>12345678000195</CNPJ><IE>123</IE><xNome>TRANSPORTADORA TESTE LTDA</xNome><enderEmit><xLgr>RUA A</xLgr><nro>1</nro><xMun>SAO PAULO</xMun><UF>SP</UF></enderEmit></emit>"
        + "<rem><CNPJ>11222333000181</CNPJ><xNome>REMETENTE</xNome></rem><dest><CNPJ>11444777000161</CNPJ><xNome>DESTINATARIO</xNome></dest>"
        + "<vPrest><vTPrest>100.00</vTPrest><vRec>100.00</vRec><Comp><xNome>FRETE PESO</xNome><vComp>100.00</vComp></Comp></vPrest>"
        + "<imp><ICMS><ICMS00><CST>00</CST><vBC>100.00</vBC><pICMS>12.00</pICMS><vICMS>12.00</vICMS></ICMS00></ICMS></imp>"
        + "<infCTeNorm><infCarga><vCarga>1000.00</vCarga><proPred>CAIXAS</proPred><infQ><cUnid>01</cUnid><tpMed>PESO BRUTO</tpMed><qCarga>10.0000</qCarga></infQ></infCarga>"
        + $"<infDoc><infNFe><chave>{Chave}</chave></infNFe></infDoc></infCTeNorm></infCte></CTe>"
        + $"<protCTe versao=\"4.00\"><infProt><chCTe>{chave}</chCTe><dhRecbto>2024-05-10T10:01:00-03:00</dhRecbto><nProt>135240000555666</nProt></infProt></protCTe></cteProc>";

    // NFS-e do padrão nacional, como o ADN a entrega.
    const string NFSe = "<NFSe xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\"><infNFSe Id=\"NFS35503082212345678000195000000000000126010000000001\">"
        + "<xLocEmi>São Paulo</xLocEmi><xLocPrestacao>São Paulo</xLocPrestacao><nNFSe>1</nNFSe><ambGer>2</ambGer><tpAmb>2</tpAmb><cStat>100</cStat><dhProc>2026-01-05T10:00:00-03:00</dhProc>"
        + "<emit><CNPJ>12345678000195</CNPJ><xNome>PRESTADOR TESTE LTDA</xNome><enderNac><UF>SP</UF></enderNac></emit>"
        + "<valores><vBC>100.00</vBC><pAliqAplic>2.00</pAliqAplic><vISSQN>2.00</vISSQN><vLiq>100.00</vLiq></valores>"
        + "<DPS versao=\"1.00\"><infDPS><dhEmi>2026-01-05T09:59:00-03:00</dhEmi><serie>1</serie><nDPS>1</nDPS><dCompet>2026-01-05</dCompet><tpEmit>1</tpEmit>"
        + "<prest><CNPJ>12345678000195</CNPJ><xNome>PRESTADOR TESTE LTDA</xNome></prest>"
        + "<toma><CNPJ>11222333000181</CNPJ><xNome>TOMADOR TESTE LTDA</xNome><end><endNac><cMun>3550308</cMun></endNac></end></toma>"
        + "<serv><cServ><cTribNac>010101</cTribNac><xDescServ>DESENVOLVIMENTO DE SOFTWARE</xDescServ></cServ></serv>"
        + "<valores><vServPrest><vServ>100.00</vServ></vServPrest><trib><tribMun><tribISSQN>1</tribISSQN><tpRetISSQN>1</tpRetISSQN></tribMun></trib></valores>"
        + "</infDPS></DPS></infNFSe></NFSe>";

    [Fact]
    public void Danfe_GeraPdf()
    {
        var pdf = DanfeService.GerarPdf(NFe());

        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
    }

    [Fact]
    public void Dacte_DeCteProcInteiro_GeraPdf_ESemChaveDizOMotivo()
    {
        // With a valid key the out error stays null.
        var pdf = DacteService.GerarPdf(CteProc("35240512345678000195570010000000101123456780"), out var erro);
        Assert.Null(erro);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));

        // An empty key leaves both the Id suffix and chCTe empty. The generator then returns an
        // empty array and sets the message instead of throwing.
        Assert.Empty(DacteService.GerarPdf(CteProc(""), out erro));
        Assert.Equal("Chave de acesso não encontrada (nem no Id do infCte, nem na tag chCTe).", erro);
    }

    [Fact]
    public void Danfse_DeNFSeNacionalInteira_GeraPdf()
    {
        var pdf = DanfseService.GerarPdf(NFSe);
        // Prestador com CNPJ alfanumérico.
        var alfanumerico = DanfseService.GerarPdf(NFSe.Replace("<prest><CNPJ>12345678000195", "<prest><CNPJ>12ABC345000101"));

        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Equal("%PDF", Encoding.ASCII.GetString(alfanumerico, 0, 4));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CartaCorrecao_DeNFeEDeCTe_GeraPdf(bool cte)
    {
        // Uses the default tpEvento, so each run is a genuine correction letter for its model.
        var pdf = CartaCorrecaoService.GerarPdf(CCe(cte));

        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
    }

    /// <summary>
    /// Each row is an input that must yield no PDF: truncated XML for each generator, an NF-e
    /// summary without infNFe, and a well-formed event of another type.
    /// </summary>
    [Theory]
    [InlineData("danfe", "<nfeProc><NFe>")]
    [InlineData("danfe", "<resNFe><chNFe>1</chNFe></resNFe>")]   // resumo, sem infNFe
    [InlineData("cce", "<procEventoNFe><evento>")]
    [InlineData("cce", "cancelamento")]                          // evento 110111 não é CC-e
    [InlineData("dacte", "<cteProc><CTe>")]
    [InlineData("danfse", "<NFSe><infNFSe>")]
    public void XmlInvalido_DevolveArrayVazio(string servico, string xml)
    {
        // Attribute arguments must be constants, so the cancellation event is built here from the
        // builder with a different tpEvento.
        if (xml == "cancelamento") xml = CCe(false, "110111");
        // Any name other than the three listed falls through to DanfseService, which covers the
        // danfse row. DacteService is called through its overload without the out error.
        var pdf = servico switch
        {
            "danfe" => DanfeService.GerarPdf(xml),
            "cce" => CartaCorrecaoService.GerarPdf(xml),
            "dacte" => DacteService.GerarPdf(xml),
            _ => DanfseService.GerarPdf(xml),
        };

        // For all four generators, failure shows up as an empty array, not null and not an
        // exception.
        Assert.Empty(pdf);
    }
}
