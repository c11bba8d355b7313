using System.Text;
using System.Text.RegularExpressions;
using rentaTra.Services;

namespace rentaTra.Agente.Tests;

public class PdfTests
{
    const string Chave = "35240512345678000195550010000001231123456789";

    static string NFe(int itens)
    {
        var det = new StringBuilder();
        for (var i = 1; i <= itens; i++)
            det.Append($"<det nItem=\"{i}\"><prod><cProd>P{i}</cProd><xProd>PRODUTO {i} COM DESCRICAO LONGA PARA QUEBRAR A LINHA DA TABELA</xProd>"
                + "<NCM>84713012</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>1.0000</qCom><vUnCom>10.00</vUnCom><vProd>10.00</vProd></prod>"
                + "<imposto><ICMS><ICMS00><orig>0</orig><CST>00</CST><vBC>10.00</vBC><pICMS>18.00</pICMS><vICMS>1.80</vICMS></ICMS00></ICMS></imposto></det>");
        return "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\"><NFe><infNFe Id=\"NFe" + Chave + "\">"
            + "<ide><natOp>VENDA</natOp><serie>1</serie><nNF>123</nNF><dhEmi>2024-05-10T14:30:00-03:00</dhEmi><tpNF>1</tpNF><tpAmb>2</tpAmb></ide>"
            + "<emit><CNPJ>12345678000195</CNPJ><xNome>EMITENTE TESTE LTDA</xNome><enderEmit><xLgr>RUA A</xLgr><nro>1</nro><xMun>SAO PAULO</xMun><UF>SP</UF></enderEmit><IE>123</IE></emit>"
            + "<dest><CPF>12345678901</CPF><xNome>CLIENTE</xNome></dest>" + det
            + "<total><ICMSTot><vBC>10.00</vBC><vICMS>1.80</vICMS><vProd>10.00</vProd><vNF>10.00</vNF></ICMSTot></total>"
            + "<transp><modFrete>9</modFrete></transp><infAdic><infCpl>OBS</infCpl></infAdic></infNFe></NFe>"
            + "<protNFe><infProt><chNFe>" + Chave + "</chNFe><dhRecbto>2024-05-10T14:31:00-03:00</dhRecbto><nProt>135240000123456</nProt></infProt></protNFe></nfeProc>";
    }

    static string CCe(bool cte, string tpEvento = "110110")
    {
        var (raiz, evento, ret, ch, correcao) = cte
            ? ("procEventoCTe", "eventoCTe", "retEventoCTe", "chCTe",
               "<evCCeCTe><descEvento>Carta de Correcao</descEvento><infCorrecao><grupoAlterado>compl</grupoAlterado><campoAlterado>xObs</campoAlterado>"
               + "<valorAlterado>NOVO TEXTO</valorAlterado><nroItemAlterado>1</nroItemAlterado></infCorrecao><xCondUso>Condicao</xCondUso></evCCeCTe>")
            : ("procEventoNFe", "evento", "retEvento", "chNFe",
               "<descEvento>Carta de Correcao</descEvento><xCorrecao>Onde se le A, leia-se B.</xCorrecao><xCondUso>Condicao</xCondUso>");
        return $"<{raiz}><{evento}><infEvento><tpAmb>1</tpAmb><CNPJ>12345678000195</CNPJ><{ch}>{Chave}</{ch}><dhEvento>2024-05-11T09:00:00-03:00</dhEvento>"
            + $"<tpEvento>{tpEvento}</tpEvento><nSeqEvento>1</nSeqEvento><detEvento>{correcao}</detEvento></infEvento></{evento}>"
            + $"<{ret}><infEvento><dhRegEvento>2024-05-11T09:00:05-03:00</dhRegEvento><nProt>135240000999888</nProt></infEvento></{ret}></{raiz}>";
    }

    static int Paginas(byte[] pdf) =>
        int.Parse(Regex.Match(Encoding.ASCII.GetString(pdf), @"/Count (\d+)").Groups[1].Value);

    [Theory]
    [InlineData(2, false)]
    [InlineData(60, true)]   // a lista longa de produtos segue em outras folhas
    public void Danfe_GeraPdf_E_QuebraPaginaComMuitosItens(int itens, bool variasPaginas)
    {
        var pdf = DanfeService.GerarPdf(NFe(itens));

        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        Assert.Equal(variasPaginas, Paginas(pdf) > 1);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CartaCorrecao_DeNFeEDeCTe_GeraPdf(bool cte)
    {
        var pdf = CartaCorrecaoService.GerarPdf(CCe(cte));

        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
    }

    [Theory]
    [InlineData("danfe", "<nfeProc><NFe>")]
    [InlineData("danfe", "<resNFe><chNFe>1</chNFe></resNFe>")]   // resumo, sem infNFe
    [InlineData("cce", "<procEventoNFe><evento>")]
    [InlineData("cce", "cancelamento")]                          // evento 110111 não é CC-e
    [InlineData("dacte", "<cteProc><CTe>")]
    [InlineData("danfse", "<NFSe><infNFSe>")]
    public void XmlInvalido_DevolveArrayVazio(string servico, string xml)
    {
        if (xml == "cancelamento") xml = CCe(false, "110111");
        var pdf = servico switch
        {
            "danfe" => DanfeService.GerarPdf(xml),
            "cce" => CartaCorrecaoService.GerarPdf(xml),
            "dacte" => DacteService.GerarPdf(xml),
            _ => DanfseService.GerarPdf(xml),
        };

        Assert.Empty(pdf);
    }
}
