using System.Globalization;
using System.Text;

namespace rentaTra.Services;

/// <summary>
/// Código de barras Code 128 conjunto C (pares de dígitos), desenhado como SVG de retângulos.
/// Usado pelo DACTE para a chave de acesso de 44 dígitos.
/// </summary>
public static class Code128C
{
    // Larguras barra/espaço de cada símbolo 0..105 (6 módulos cada, somando 11); 105 = Start C.
    private const string Padroes =
        "212222222122222221121223121322131222122213122312132212221213" +
        "221312231212112232122132122231113222123122123221223211221132" +
        "221231213212223112312131311222321122321221312212322112322211" +
        "212123212321232121111323131123131321112313132113132311211313" +
        "231113231311112133112331132131113123113321133121313121211331" +
        "231131213113213311213131311123311321331121312113312311332111" +
        "314111221411431111111224111422121124121421141122141221112214" +
        "112412122114122411142112142211241211221114413111241112134111" +
        "111242121142121241114212124112124211411212421112421211212141" +
        "214121412121111143111341131141114113114311411113411311113141" +
        "114131311141411131211412211214211232";

    private const string Stop = "2331112";
    private const int StartC = 105;
    private const int Margem = 10;   // zona de silêncio, em módulos
    private const int Altura = 50;

    /// <summary>
    /// digits precisa ter quantidade par de dígitos (o conjunto C codifica pares). O viewBox
    /// mede um módulo por unidade na largura, com a zona de silêncio dos dois lados.
    /// </summary>
    public static string Svg(string digits)
    {
        if (digits.Length % 2 != 0 || !digits.All(c => c >= '0' && c <= '9'))
            throw new ArgumentException("Code 128 C exige quantidade par de dígitos.", nameof(digits));

        var codigos = new List<int> { StartC };
        for (var i = 0; i < digits.Length; i += 2)
            codigos.Add((digits[i] - '0') * 10 + (digits[i + 1] - '0'));
        // Dígito verificador: start + soma(posição * valor), módulo 103.
        var soma = StartC;
        for (var i = 1; i < codigos.Count; i++) soma += i * codigos[i];
        codigos.Add(soma % 103);

        var larguras = string.Concat(codigos.Select(c => Padroes.Substring(c * 6, 6))) + Stop;
        var total = larguras.Sum(c => c - '0') + 2 * Margem;

        var svg = new StringBuilder();
        svg.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {total} {Altura}\" preserveAspectRatio=\"none\">");
        var x = Margem;
        for (var i = 0; i < larguras.Length; i++)
        {
            var w = larguras[i] - '0';
            // Posições pares são barras; ímpares, espaços.
            if (i % 2 == 0)
                svg.Append(string.Format(CultureInfo.InvariantCulture, "<rect x=\"{0}\" y=\"0\" width=\"{1}\" height=\"{2}\" fill=\"#000000\"/>", x, w, Altura));
            x += w;
        }
        svg.Append("</svg>");
        return svg.ToString();
    }
}
