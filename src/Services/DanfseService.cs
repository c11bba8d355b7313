/*
 * Converts the XML of an authorised NFS-e into a DANFSe PDF in two stages. Parse reads the XML
 * into a private Modelo, applying fallbacks, code-to-label mappings, date formatting and amount
 * parsing. Renderizar then lays that model out with QuestPDF on A4 pages and adds a QR code built
 * from the access key. The helpers Filho, El and FilhoDireto find elements by local name, so XML
 * namespaces are ignored. Amounts stay as decimals in the model and are formatted as reais only at
 * render time. GerarPdf returns an empty byte array instead of throwing when either stage fails.
 */
using System.Xml.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;

namespace rentaTra.Services;

/// <summary>
/// Every member is static, and the only shared data are read-only colours and the logo bytes, so
/// calls share no mutable state of their own beyond the global QuestPDF license setting.
/// </summary>
public static class DanfseService
{
    // Paleta de cinza clara usada nas faixas de título de seção.
    static readonly string CorCinzaClaro = "#F0F0F0";
    /// <summary>
    /// Gray used for field labels and the footer notes.
    /// </summary>
    static readonly string CorTextoClaro = "#666666";
    static readonly string CorBorda = "#999999";

    // Logo do portal nacional da NFS-e, embutida como PNG em base64.
    static readonly byte[] LogoNfseBytes = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAArwAAACNCAMAAABi3VlQAAAAolBMVEX///9VmWZViGZViFVmmVV3mVWZqlW7u0TduzP/zDPuzDPuuzNVVXciM4gzRIgzRJlVmVVmmWbdu0SqqkRVZnd3d2ZEiGaIqlWZiGaZqkS7mVUiRIgzVXfMu0REZndmZndVd2aZiFXMqkSImVWqmVUzVYgiM5lEd2YzM4hEd3e7qkS7qlVERIiId2ZEVYhEVXfuu0SZmVV3iJl3d5mIiKqIiJlQthbfAAAAAXRSTlMAQObYZgAAFaBJREFUeNrtnWmDnDYShkH4SNuZoyd3NnaydryJvUd2peb//7VtDkklqSRVQUNDj+qDx0ODRA8PL0WpVKqqYsWKFStWrFixYsWKFStW7MpWi6YR4vzP+Uf3H9Fc+4yKFcvbwCvA1vy/Edc+t2LzrR5FyZoQL16+ev3V4Q1mb7++u+fYw8NDpN/G65ZldZ69R/jF9P/Nth7lIsG7tro+1ri9ePWE4suE94wv3u9MO2a+2CiyuTtEFAHerdXHQHeBVn2DwfstF957rN9azNHd89nVKdUU/fnTGiryu1Nr6v7xidv5sfsq9BoO310AXnFM9Eu0OvqtOLfFsO+1r0OxCZZhqP7+hxDeHy8Abz2fXXGMPfA7yWXJeok/7NFEDqJa/HTw4f35bzx0734JOz7OZ1dEXtkE2WGA9Bb13Z3VBEbe+dr7jqm7d++DfsVy8E5AdwT42hejGM/y8NbiZeD2/srzG+5+C/ptFoNXTI6/lbDDzozAUC2+OXh+w9+ZTm/4ZnUJeLFIr5gVwrj21SjGMhJDL5485X1ieg1hRPYy8Aa0NcwXteI37NkoDD2KV7708oJlYj145+hucRt2ZjSGHn3p/cAR3l8el3IbfHhn6W7xG/ZmJIZqf6iCJ71iLXjnsltivfsyKkPvAq+XGuu9e/8oloHXjzbMVN3i9O7NaAzV4qMvvb9TpfeTqJtV4J3PbnEb9mVkhnzpPXz3D6rTIBaD14Etnz3WjH5FPJx27ctRjGNEhrCRClpu2R+PYjF4ndyGNLsG3EYn9IoC796NylAtXvupvU+EtN4/P/f54Espr9Nik4MXIiwKvPs3OkOh9D59nfUcenZ58NIdVMflTYIrwhiuaDD9vfblKMYxMry1+OJnl715m8tx+ONRsOGdOJMiDT363YWeCVTg3acx4H2BzKn48T6O790n8Si48NbkvBrXaUgeFP/6vkJf+3IU4xjdbQjyc/qYw4df73B87+7fa3ZZ8E4UvzjzuZEH6BFf+2oUYxnnvenFV+GUoDdvfv8awReiuwq8cX8336DBtwjvvowBLyq9Z/F988/v/vW3uzsz4nZm+dMZXcvuCvCKZqLujmczhs+ufTWKsYwVsQpSIwfxPRyefv73t/85c9sB/Omvz8JBdw14E44yrYHe7SjKuy/jwFv7qZHWdzgc3vz36cOHLx/+9/0Z3EfvwDWUV8xidxDfa1+MYjzjjRU8YtLb8/t28CAO34jH8LAVlDfqNlz7D1xsOcMZisxsq8UPhzcpe7s1eAu7t2xHFKD4hPh3SXivpbyiwPsc7Yih1sRKggSpkRuBN+LxljpOt22o8opKRKfEvzvsCd6ivLdsuNuQGL39uEnlbQq8z9AiyhstRoKkRm4B3ojylgHfm7YYvE004PByk8obK9J67b9vsQUNZ6iKV3FMS+/hm+8LvMVWMpShjrV4tOzlm+3BW2Jlz9EwhgbWYmNvkfycKytv9JXt2n/gYstZHN4mGi178XY38BZ6b9mibkO87n5KejfnNpRhihu2OLz9iicR6X3aGrwJK17vzVoC3ibu9f4Uk97DF+yAK2aVlVjvDVsC3kTV9Kj0Hl5vDd7i9t6uoQyNc8pFfJjt1WFj8KbqPZT8nBu1FLwJ6a2ftgVvttTTtf/OxRYwHN7xJaeJS+8P24I3U+xBFN/hFg2HV8OWWCvo3abgzVQqK2GHm7Q0vAnp/bgteGmFdq791y52UUNH2GzpULb0vrua8ubgFaLk996Y4fAaghLS+3JT8FaEZS+FKL7vTVkG3vgwWy1ebwteipUF3m/KcvBypfdq8NKXbS2lcW7FMj5vUnq/HLYEL28dq4LvDVg62lAl6++/3JTy0hwH/e7G9R68KpjXvmzFOsPhhRc2Ib1IauRseGdIIkd4OcNuZ1gfHh4Auv1v175yq5pUMrOHkkqtfVbJEbbeEtKLZKXPh5cQNog89rkLsZFyHjpUseLZz4vfkzpl9lBSbhDeVH5OKL1PM+E9t3qkWH1EwCO/s5F93zOk8RU3zvxyrr+UJxVsuujFbCW0oTd1ai8AVZtXXrVF5U1VkgxTI+fDS7TmiHwb/iKYyXGLJLo9vgz1bc9XVwabLnoxO4AMu2pQwvPT/AL0EuDdpNuQDJcFqZGrwYt7x5NWzo79bXLoDvjSr79S3pOVAi9H0JRjBt7Tc4aXI73rKS8el6B5zK744qNuFHQ5kYdWBdJLgJf11A/ujm5bu5LbsFV4m3gFEl9611PeSCHzSfAi6ktmlyq+UgXSS4FXMd6DWDuzbMfwJvJz/FrpK8Jb499oXBuF6fn69IbsPlibRK9UAb0F3nlGgzcRcPBqpT8hk4eXgbeJwDvN7/Xo9dkdgB0+ug+iZyR6u4ur3HhpgXee0eClp0auB29MeatJ4utq770Pp0+nvwPhL91zKx28CrzzjAgvOSt9RXiP8W/V8BIdRtfXHO6iicfDPHzzf+n+4p4vMXh/cuGVQ5wLbJMgdKAZGWJhOCjoCxvcV/eAdCtBFyroIgLvec92bM+DF2nj8kaEN1GBxJXebcA7yXcwQQef3UgXTMdhuJJOxAHC241QjRAZvE9S6tDtEO4yMVx8PAuF92Q7MV20ziHjxpM+Dx0nPsHbDINXtePBrfJukla3seiwGxVeamrkJtyGvoPp9NLY9ejN/qUHaTsLr72eAN6OManjs3rgDShvO0JhYrjYeG1GeU1zVvy7BnW30pyI6QKcKQJvfxONxzq3U/cVejU+/7hAkDlqVHiTWemHDcLLytMx+HbH0b1ZluMwPpchOxbeHhl46Q0HDo8WIe/Zj+1sWlO23fDD4NFuuwD7Y/CC8+wZluALgP+21WJGhlfQUiOfXqwFb5ODt4v58uS3Hyt2nIaMO8CRXo1Cax2HFoqipQPSG3sHQ6nIwBt82gt58oztbRbA2z1DzMbe+cB2lou9Q1YMeFPhMiC968GbVd7+pAXv3U0wXdkHuvRqeAGaLRBFOA4mnRc0FWsuBBXmNowNWnhD3KVKBhFArg0Gr3MwlGF4Ziofp5hudHgTdfdeXkN5iZm/POkVj58eOL4AkOmc9JqHsNQerIXXcwIAy1F4sXchJLXBgdc7QmVkETz+EQRb92DbluudLBe+48BLy0pfEV5qLjkrUfLxMy8ARldpc03tO5uBt/UyvyIyBg2Lq7qJOT68wei0yqSYJ+H1D0bulvHXTcBbUbLSNwhvxUmVFOIX1sAZ9JDTe4JAqhbW1gLmPtHtAxuB15NW55Okz3vyPo+LoncDoPB67rLpJwz4bgLeaH7Oo5Xe+fBSMTvmvprbXz9pOI+uEJ85wsuQXumECuT4U19vlw27IVDLzqlt21by4R3oBWhFvAY5dtHKNLwyAi90vKXcCrypgr1fXQzemmZHhvAOPVLe3boT+IUhvNPg1c5mRKzi8PYjGYMiYjMXciNsQ1gWOCsYV6ALeQF4w/kjlzMWvImRCl0r/e1ceIlP95oSa/CM0DaUXkrCAsNvkF4wrJqgvCfgT0g+vINwm8EHFF4glVPhXW0yGwteQq30ufDOmPpOsJz2DufwieE1wGhZmnYH0EF6U/CicSegttPgHTecwEkEu0vkUI7Pu1V48xOCtg1vH3pIqPtwDu8ZXoPjNyT3k15Y9OTAS4k2ODHTyfDaCBm2uzO6x4I3Em1Y0njw5rPStw5vZvkKYf0GBEVUkKlOr6uuPSQqEoIFCRAKh2kOvGYTNl4cuT/yoTIJ4F1uWMI1Jrwp6d0JvKnCUONJRLyG0b31GLVOLwfenk8FQ7DwQ3yEzRG7CdEGf5MKnV4lqfB6HrNyBilWkl4mvNnUyD3AG6VXn8QnFN7Im9k0eCv9Sj/84pDg5DZIx82V2D72QB684bBFdyI24pwMlXkHS+dVciXp5cKbGCT+uBt4Y/Tqk3j/J0JibNiYGm7wLymEN+AVhRQiPiXOC85khPcUHNG655GCFx4spTOisZL2cuHNSu8u4K2SXkPv9PrwkmYTp7oMIgotdAOkSU6UNvehs3Gv4SNNhXJgsU0m4R2z0rsDT+AcpNk8/rBvczD/DUmJNAcr0E5lcpMr0OwyxoY3l5+zD3irOguvdwABXR68jrKdPx7TwqVSThGocaZDj7POWJftSWET4JLwai/bSTI3cyHM9IohrVz18yjS8A633zgSYe6NoU/TypJjFHx4U9L7ej/wojMt9En8hoBIKuOQ6vAkT8GW1g396gFVZy/ZT6kZZ1J0v7RtT3fYXtUipChdEM0Me7We720M9Nf2t4Y0XSCdVb3i2kOdXeAY23LXkA9vlZTeffi8/RmIKLxiCXgJphT6lIWbpZrxIFYKdza8zYrRR3RfpRSnnUk2Ad46Xj/n9WE/8IrtwVuMZxPgrVJzMfcDb9Ww4J3t8xa7uE2BN1G67Mvh5fOFl1Wut9h8mwJvFYO3OUvvrcJL8RtWO/VivU2CNzFI/OVW4A1SG+B0tYLpJmwSvFHpFfWLHfm8ggWvpbewuxGbBm9UevH58bcB77C4yrNaR2XjNg3eVNXI/cAbdRv+uKfOoyh2TZsIr2BN/t0bvJ+Lb7ALmwhvapB4//C+f8bwrpeNO9+mwsuqu7BNeOMjbH/9uVjga/kx05l2ibqOa80EmgovS3o3Cm/0he3TQlFbWM3gAq3NXOdHuWsOjmmYl1Be+tpvqp2TuDMZXo70Lg4vbSVW75h4TuQyQw5joqDEC4bwmzupeTMWvOJQppLa7HPrs3tpp6ZmLXE4Gd54fs768I4ayjsoDm90AuYssynaSmVX8qW016p5tW89eOkz0DKPjb4B4i1wLXgruvSuAq8QuYWE3WPi8L5fZCjC0dtLuIRzlwfE9T8Lr8qtmDxU1qPV11On9hpuQyI/Z214NYcc3yE1iY1XdIRoK84Ip57RRHjztSWHH8t/3Rnw0kcqFoYXwkc8PDV9+PMieTbbCzIsBO+KNgdesvQuDa8A2ttQnIcmYoPX8OcSKQwXWXz9ova84SVL7+LKK6D25n3fpknRu0yK44olvGad0bOBVxDpXU15rfommmkS1faA8F5YehNuwzDLFn5soxIKq0Fu57BjzahUy87+BHi9NoNlA5Re4wjMSA7PQ1dl6yeZ+ktZoN9BeRvQ+2UWvBXRb1hReQG+kQrZaYPCe1HpVTHpNZOG7eKBw9onXWyt23T+6Qx66V/dgvl6EjvAqNs0towuAZiH15ybbkCZZQ1HL0h1c4YVKDOiF0N0Qr3q1BfFlPpo8AEM9+lIuDkHO6aDfoN58DY06V0Z3kaXQRde/KHfkK7SW1vhvaz0qkgdmfPlM4sHWuzOStN9MExl99RU11BwCp62Y6EEpcwMdFMlWkn01T8Pr2nBSJ9uEShv291OpjxDv8BVuAhhv2p4q+tGuAWBKtCdbl9XEJYq9Q3mwUscJF4fXuMaCO3J2k1J4W3cWWmk/mkyrdCBtZ5ds4O+2nLYGS3+ZZdKUV6NGv2L4QVWiUYq3uTgdZ/eWPU0W1/Efgg7NfSO5VR0U87+tmdQPkp3G7YLbCa8tIDDVeANaaUsC+TPVSN0jxePRLDAlgzG6+F66TvOlTO1fL3qYF5vyms5s/CVOd6hT4a9+reSK6St93Vsq8qltAoaSy+shb4mzoSXJr2rvrDNsHAFTAK9oEpkZs8hq6H1rz3YwRbzV6jYVj7h8SsbVCANhpLdxSOg6Ov/tdD7VVF4nfUu8YUF3eFF7E5QrUqGOVpkLHwuvCSv92rKy7auOd509nvGIpjj+w5cL9uJ/trq4t52WNsU1J1OrIzi84ztkobXy2tso/A6pdudYDbMmPBu0hDeTJoR5uTMhZcULtsHvPrt7p666vuwN89Fln11OmTp7PFS2sK57lGgtqlWIOv8Sqx6rr8ElsLgTbgNXgum3wDeFv7i1yBGc9WwZ0ZGeJeBl5Iaudrw8CXYDeuLpPrmVx3pX8ZaVN2ii5I4D+3gJQoLIbdhC7n1fOzpYR/DNSdifo/vtVolzsKbGPpwwxvQZsNLkd49wAujal59kTiTnn9MDK0pU4FXSeUuuBeDt7VP1xaBN3QJ/AVhgw1ZeKXjVagp8NpbiAJvpF6fWdBwCXgJqZEr5fPOYxd85/uAXozK+6DeNDUubNfj6TCGdtIhXL/cvt7QQu83AW+wIOwUeCU8NRPJZcArZ8JrF01cSHnP0psLly0N70V8XthgiOWD5z6Mm6bBa0d4pfJMfx4u0B6Mqpnd5ULweicX83mXg1edEn+S6iLw5sNli8M7l94gExgp4v8AaX3AK5dRT9iyGH1YettH9uDkCZ7bwPZ5ZWSeBs9tmOXzOlHjheBtjhnpXX4O2yx8sTkYpCUopgrvBHiHLTDKln5hC96dkEWBWC9ssKUYvMh7JjXagAainXW1FoI36zjUYXsXnj08B17RYDMw+PQyMiHMJW9xeUPg7S8kvpirkmGusA+0VGvAi+SIea16J5cMlXnfdiF4c5Mxl4e3X5d1MsB4iyxuO6eCfrKpJ35k87jeKzru1iJkymCYgwtvJHiVgtcjMLawIAYvMkjhLfS2FLxpehGvoapj8LK71jZFfPuJm9HbhSq+Dyx/t4IoYaJZ4V5skBrhIhDC7i7UnR/H0HtmVrJUifHtYFS7rbC2UHjDU/RGxYnwTpC/BL0Ndi/EosPT4dX4MhDuMyQTDd5T8CWWjXRXuIQZKwgi2MbWS3iA1/aE+xlmk5OemOrEGbqNDHr5q3VCKmEtCXgGeXgrN9HX/5Aa523EkXI1PItJ6ZndGtsf3b1p5lXMoZOrUyQzDWbxJVc8bbXX6WW6ggX3KnTFYXMplefHBimR2hMx1xu8FrbYHeKODwdxAdtCBW8+J+TqjxGarGU3B5cAb+UOhOjGTC/In+SMlquZTV3zvYbOzsfVtWjcxkR9NnR3cQwibF3XNbPXwIA7kASXMNWtt2hYDAn+JqzHSw9WSUe6TAq2zY6JrQYoI/Dq9fyGRsZtelnCCLteYg4W1JImxR2upzZ8FTOdw5uLpA9xZz9Q4B1zRvt/xmkaemHFtq0UWgiiw+toLAobwToaa88S2lYLp+e+69nsdiYAu3DwTeiUdJGe5ObbfQjwwwOH3OGCSb0mZDAAIaVeQdA8sZFqdyfpruTn7mQpa8GzWjrNemd0cmqVjY2d4EKE45wzbzHAYUrECO/Juy/sDQF9HKdVcObKW3qwlc53kP1Epr6eWdCRMTPZYIbHOc36IMG568dZ7gLSrrBz2Yzgaqo55I5mmR0xnnBO7iha+gMcN3bzkQ4x0y9Olcy2CvONI5LuL+NZoZGL7gPkfL1gtoLn92ysx1UMs+GHSfFXuD3XswsUJy1W7Dq2QoGlYsUWsW5+ecG32E5NFceh2G4tM5WmWLHtWoG32C6tD/MWt6HYHu1S67Tsw/4PY0Gce/+AtPcAAAAASUVORK5CYII=");

    /// <summary>
    /// Takes the full XML text and returns PDF bytes. A zero-length array signals failure, so
    /// callers must check Length rather than catch an exception; the cause goes only to the
    /// console.
    /// </summary>
    public static byte[] GerarPdf(string xmlNfse)
    {
        try
        {
            // Malformed XML makes XDocument.Parse throw here. Missing elements do not throw; they
            // only produce '-' or zero in the affected fields.
            var modelo = Parse(xmlNfse);
            return Renderizar(modelo);
        }
        catch (Exception ex)
        {
            // Only the exception message is written, not the stack trace.
            System.Console.WriteLine($"Erro ao gerar DANFSe: {ex.Message}");
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Returns the text of the first direct child whose local name matches any of the given names,
    /// ignoring case and namespace. Priority comes from document order, not from the order of the
    /// names: Filho(el, "xNome", "xFant") returns xFant if that element comes first. Value joins
    /// all nested text, so a child with sub-elements yields their concatenated text. A null parent
    /// or no match gives null.
    /// </summary>
    static string? Filho(XElement? pai, params string[] nomes)
    {
        if (pai is null) return null;
        return pai.Elements().FirstOrDefault(e => nomes.Contains(e.Name.LocalName, StringComparer.OrdinalIgnoreCase))?.Value;
    }

    /// <summary>
    /// Searches all descendants, not just children, and takes the first match in document order
    /// with an exact, case-sensitive local name. When a name occurs under several parents, the
    /// earliest one wins.
    /// </summary>
    static XElement? El(XDocument doc, string nome) =>
        doc.Descendants().FirstOrDefault(e => e.Name.LocalName == nome);

    /// <summary>
    /// Looks only at direct children, matching the exact local name. A null parent propagates to
    /// null, so lookups can be chained without checks.
    /// </summary>
    static XElement? FilhoDireto(XElement? pai, string nome) =>
        pai?.Elements().FirstOrDefault(e => e.Name.LocalName == nome);

    /// <summary>
    /// Keeps only letters and digits, then formats by length. Eleven characters are formatted as a
    /// CPF, so 12345678901 becomes 123.456.789-01. Fourteen are formatted as a CNPJ, so
    /// 12345678000199 becomes 12.345.678/0001-99. A 14-character run of zeros, and any other length
    /// such as a foreign NIF, comes back stripped but unformatted. Null gives an empty string.
    /// </summary>
    static string FormatarDocumento(string? cnpjCpfNif)
    {
        var apenasDigitos = new string((cnpjCpfNif ?? "").Where(char.IsLetterOrDigit).ToArray());
        return apenasDigitos.Length switch
        {
            11 => $"{apenasDigitos[..3]}.{apenasDigitos.Substring(3, 3)}.{apenasDigitos.Substring(6, 3)}-{apenasDigitos.Substring(9, 2)}",
            14 => apenasDigitos.All(c => c == '0')
                ? apenasDigitos
                : $"{apenasDigitos[..2]}.{apenasDigitos.Substring(2, 3)}.{apenasDigitos.Substring(5, 3)}/{apenasDigitos.Substring(8, 4)}-{apenasDigitos.Substring(12, 2)}",
            _ => apenasDigitos
        };
    }

    /// <summary>
    /// Builds a Pessoa from a party element such as prest, toma, interm or the IBSCBS dest. A null
    /// element yields an empty Pessoa whose TemDados is false, and the renderer then shows a
    /// placeholder or skips the block.
    /// </summary>
    static Pessoa ExtrairPessoa(XElement? el)
    {
        if (el is null) return new Pessoa();
        var documento = Filho(el, "CNPJ", "CPF", "NIF");
        // The address sits two levels down: end, then whichever of endNac or endExt comes first.
        var endereco = el.Elements().FirstOrDefault(e => e.Name.LocalName == "end");
        var ender = endereco?.Elements().FirstOrDefault(e => e.Name.LocalName is "endNac" or "endExt");
        // Prefers the city name. When only the municipality code cMun exists, the code itself is
        // shown with a label; with neither, the city stays null.
        var cidade = Filho(ender, "xCidade") ?? (Filho(ender, "cMun") is { } cMun ? $"Cód. IBGE {cMun}" : null);
        var uf = Filho(ender, "UF");
        // A blank document becomes null, so it prints as '-' and does not count for TemDados.
        // MunicipioUf reads 'City / UF', or just the city when UF is blank. It is null without a
        // city even if UF exists, so a lone UF is not shown.
        return new Pessoa
        {
            Documento = string.IsNullOrWhiteSpace(documento) ? null : FormatarDocumento(documento),
            Im = Filho(el, "IM"),
            Telefone = Filho(el, "fone"),
            Nome = Filho(el, "xNome", "xFant"),
            MunicipioUf = !string.IsNullOrWhiteSpace(cidade) ? cidade + (string.IsNullOrWhiteSpace(uf) ? "" : $" / {uf}") : null,
            Email = Filho(el, "email")
        };
    }

    /// <summary>
    /// Reads amounts with the invariant culture, so the dot is the decimal separator, as in
    /// 1500.50. Missing or unparseable text becomes 0. Totals can then be added without null
    /// checks, but an absent value cannot be told apart from a real zero.
    /// </summary>
    static decimal ParseValor(string? texto) =>
        decimal.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0m;

    /// <summary>
    /// Keeps absence as null, as in vTotNF, whose null triggers the computed grand total in Parse.
    /// Non-blank text that fails to parse still becomes 0, not null.
    /// </summary>
    static decimal? ParseValorNullable(string? texto) =>
        string.IsNullOrWhiteSpace(texto) ? null : ParseValor(texto);

    /// <summary>
    /// Returns '-' for blank input. A parseable timestamp, with or without a UTC offset, is written
    /// day/month/year with a 24-hour time. The clock time written in the XML is kept as is, not
    /// converted. With comHora false the time is dropped. Text that does not parse is returned
    /// unchanged.
    /// </summary>
    static string FormatarDataHora(string? texto, bool comHora = true)
    {
        if (string.IsNullOrWhiteSpace(texto)) return "-";
        if (DateTimeOffset.TryParse(texto, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
            return comHora ? dt.ToString("dd/MM/yyyy HH:mm:ss") : dt.ToString("dd/MM/yyyy");
        return texto;
    }

    /// <summary>
    /// Fills every field the renderer needs in one pass. Most lookups use El over the whole
    /// document, so each name resolves to its first occurrence. The valores and IBSCBS groups are
    /// taken as direct children of infNFSe or infDPS, because El would return whichever of them
    /// came first. Almost every field has a fallback, usually '-' or 0, so a sparse XML still
    /// yields a complete model.
    /// </summary>
    static Modelo Parse(string xml)
    {
        var doc = XDocument.Parse(xml);
        var infNFSe = El(doc, "infNFSe");
        var emit = El(doc, "emit");
        var dps = El(doc, "DPS");
        var infDPS = El(doc, "infDPS");
        var prest = El(doc, "prest");
        var toma = El(doc, "toma");
        var interm = El(doc, "interm");
        // Only a dest whose parent is IBSCBS is used, so a dest element elsewhere in the XML is
        // not taken as the destinatário.
        var destRaiz = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "dest" && e.Parent?.Name.LocalName == "IBSCBS");
        var serv = El(doc, "serv");
        var cServ = El(doc, "cServ");
        var tribMun = El(doc, "tribMun");
        var tribFed = El(doc, "tribFed");
        var piscofins = El(doc, "piscofins");
        var valores = FilhoDireto(infNFSe, "valores");
        var valoresDps = FilhoDireto(infDPS, "valores");
        var ibsCbsInfNfse = FilhoDireto(infNFSe, "IBSCBS");
        var ibsCbsInfDps = FilhoDireto(infDPS, "IBSCBS");
        var totCIBS = FilhoDireto(ibsCbsInfNfse, "totCIBS");
        var gIBS = FilhoDireto(totCIBS, "gIBS");
        var gCBS = FilhoDireto(totCIBS, "gCBS");

        var modelo = new Modelo();
        // Combines xLocEmi from infNFSe with the UF from emit/enderNac. Without xLocEmi the whole
        // field is '-', even when a UF exists.
        var xLocEmi = Filho(infNFSe, "xLocEmi");
        var ufEmit = Filho(FilhoDireto(emit, "enderNac"), "UF");
        modelo.MunicipioEmit = !string.IsNullOrWhiteSpace(xLocEmi) ? xLocEmi + (string.IsNullOrWhiteSpace(ufEmit) ? "" : $" / {ufEmit}") : "-";
        modelo.AmbienteGerador = Filho(infNFSe, "ambGer") ?? "-";
        // Read from infNFSe first, then from infDPS. Only the value "2" sets Homologacao, which
        // adds the no-legal-validity warning and the environment label in the header.
        var tpAmb = Filho(infNFSe, "tpAmb") ?? Filho(infDPS, "tpAmb");
        modelo.Homologacao = tpAmb == "2";

        // The key comes from the Id attribute, then an id child, then an empty string. A leading
        // "NFS" prefix is removed, so an Id of NFS followed by digits keeps only the digits. Those
        // digits feed the printed key, the canhoto and the QR code.
        var idAtributo = infNFSe?.Attribute("Id")?.Value ?? Filho(infNFSe, "id") ?? "";
        modelo.ChaveAcesso = idAtributo.StartsWith("NFS", StringComparison.OrdinalIgnoreCase) ? idAtributo[3..] : idAtributo;
        modelo.NumeroNFSe = Filho(infNFSe, "nNFSe") ?? "-";
        modelo.Competencia = FormatarDataHora(Filho(infDPS, "dCompet"), false);
        modelo.DataHoraEmissaoNFSe = FormatarDataHora(Filho(infNFSe, "dhProc"));
        modelo.NumeroDPS = Filho(infDPS, "nDPS") ?? "-";
        modelo.SerieDPS = Filho(infDPS, "serie") ?? "-";
        modelo.DataHoraEmissaoDPS = FormatarDataHora(Filho(infDPS, "dhEmi"));
        // Known codes become labels, any other non-null code is shown raw, and a missing tpEmit
        // gives '-'.
        modelo.EmitenteNFSe = Filho(infDPS, "tpEmit") switch { "1" => "Prestador", "2" => "Tomador", "3" => "Intermediário", var x => x ?? "-" };
        // Only cStat 100 gets a name. Other codes print as 'Código n', and a missing cStat prints
        // '-'.
        modelo.SituacaoNFSe = Filho(infNFSe, "cStat") == "100" ? "Autorizada" : (Filho(infNFSe, "cStat") is { } cStat ? $"Código {cStat}" : "-");
        // A missing finNFSe defaults to "1", so a note without IBSCBS data shows as a normal
        // NFS-e. The next statement overwrites the code with its label, so these two lines must
        // stay in this order.
        modelo.Finalidade = Filho(ibsCbsInfDps, "finNFSe") ?? "1";
        modelo.Finalidade = modelo.Finalidade switch { "1" => "NFS-e normal", "2" => "NFS-e complementar", "3" => "NFS-e de ajuste", "4" => "NFS-e de substituição", var x => $"Código {x}" };

        modelo.Prestador = ExtrairPessoa(prest);
        modelo.Tomador = ExtrairPessoa(toma);
        modelo.Intermediario = ExtrairPessoa(interm);
        // With no IBSCBS dest at all, the flag tells the renderer to print that the destinatário
        // is the tomador. The flag is also set when dest has data and its formatted document
        // equals the tomador's. A dest with neither name nor document leaves the flag false, and
        // the destinatário is then printed as not identified.
        if (destRaiz != null)
        {
            modelo.Destinatario = ExtrairPessoa(destRaiz);
            if (modelo.Destinatario.TemDados && modelo.Destinatario.Documento == modelo.Tomador.Documento)
                modelo.DestinatarioIgualTomador = true;
        }
        else
        {
            modelo.DestinatarioIgualTomador = true;
        }

        var codTribNac = Filho(cServ, "cTribNac");
        var cTribMun = Filho(cServ, "cTribMun");
        // With a municipal code the field reads 'national / municipal'. Otherwise it shows the
        // national code alone, or '-'.
        modelo.CodTributacao = !string.IsNullOrWhiteSpace(cTribMun) ? $"{codTribNac} / {cTribMun}" : codTribNac ?? "-";
        modelo.CodNbs = Filho(cServ, "cNBS") ?? "-";
        // The first non-null lookup wins even if its text is empty; Campo and the description line
        // then print what they receive.
        var xLocPrest = Filho(serv, "xLocPrestacao") ?? Filho(infNFSe, "xLocPrestacao");
        modelo.LocalPrestacao = xLocPrest ?? "-";
        modelo.DescricaoServico = Filho(serv, "xDescServ") ?? Filho(cServ, "xDescServ") ?? "-";

        // The ISSQN block is drawn when a tribISSQN code exists or infNFSe has a valores group.
        // Otherwise the renderer prints a single 'not subject to ISSQN' message.
        var tribISSQN = Filho(tribMun, "tribISSQN");
        modelo.IssqnAplicavel = !string.IsNullOrWhiteSpace(tribISSQN) || valores != null;
        // Unlike tpEmit, an unknown code here gets the 'Código' prefix, and a missing one gives
        // '-'.
        modelo.TipoTributacaoIssqn = tribISSQN switch { "1" => "Operação tributável", "2" => "Imune", "3" => "Exportação", "4" => "Não incidência", var x => x != null ? $"Código {x}" : "-" };
        var xLocIncid = Filho(tribMun, "xLocIncid") ?? Filho(infNFSe, "xLocIncid");
        // Falls back to the issuing municipality, which can itself be '-'.
        modelo.MunicipioIncidenciaIssqn = xLocIncid ?? modelo.MunicipioEmit;
        // Base, rate and ISSQN amount come from the infNFSe valores group, not the DPS one. Absent
        // values stay null and render as R$ 0,00, or '-' for the rate.
        modelo.BcIssqn = ParseValorNullable(Filho(valores, "vBC"));
        modelo.AliquotaIssqn = ParseValorNullable(Filho(valores, "pAliqAplic"));
        modelo.RetencaoIssqn = Filho(tribMun, "tpRetISSQN") switch { "1" => "Retido pelo tomador", "2" => "Retido pelo intermediário", "3" => "Não retido", var x => x ?? "-" };
        modelo.IssqnApurado = ParseValorNullable(Filho(valores, "vISSQN"));

        // Federal retentions and PIS/COFINS stay null when absent, and the renderer then prints R$
        // 0,00 for each.
        modelo.Irrf = ParseValorNullable(Filho(tribFed, "vRetIRRF"));
        modelo.RetCp = ParseValorNullable(Filho(tribFed, "vRetCP"));
        modelo.RetCsll = ParseValorNullable(Filho(tribFed, "vRetCSLL"));
        modelo.Pis = ParseValorNullable(Filho(piscofins, "vPis"));
        modelo.Cofins = ParseValorNullable(Filho(piscofins, "vCofins"));

        // Gross value and discounts come from the DPS valores group, while total retentions and
        // the net value come from the infNFSe group.
        var vServPrest = FilhoDireto(valoresDps, "vServPrest");
        modelo.ValorOperacao = ParseValor(Filho(vServPrest, "vServ"));
        var descIncondCond = FilhoDireto(valoresDps, "vDescCondIncond");
        modelo.DescontoIncondicionado = ParseValor(Filho(descIncondCond, "vDescIncond"));
        modelo.DescontoCondicionado = ParseValor(Filho(descIncondCond, "vDescCond"));
        modelo.TotalRetencoes = ParseValor(Filho(valores, "vTotalRet"));
        modelo.ValorLiquido = ParseValor(Filho(valores, "vLiq"));
        // IBS and CBS are read from totCIBS in infNFSe and added together; either one missing
        // contributes 0.
        var vIbs = ParseValor(Filho(gIBS, "vIBSTot"));
        var vCbs = ParseValor(Filho(gCBS, "vCBS"));
        modelo.TotalIbsCbs = vIbs + vCbs;
        // Prefers the stated vTotNF and computes net plus IBS/CBS only when that element is absent
        // or blank. Example: vLiq 1000.00, vIBSTot 10.00, vCBS 90.00 and no vTotNF give 1100.00.
        modelo.ValorLiquidoTotal = ParseValorNullable(Filho(totCIBS, "vTotNF")) ?? modelo.ValorLiquido + modelo.TotalIbsCbs;
        // These two fallbacks must run in this order. A zero net value takes the grand total, and
        // then a zero operation value takes the net value just filled. Example: with only vTotNF
        // 500.00 present, net becomes 500.00 and operation becomes 500.00.
        if (modelo.ValorLiquido == 0m && modelo.ValorLiquidoTotal > 0m)
            modelo.ValorLiquido = modelo.ValorLiquidoTotal;
        if (modelo.ValorOperacao == 0m)
            modelo.ValorOperacao = modelo.ValorLiquido;

        // Collects labelled pieces joined by ' | '. With none, the field is '-'.
        var infCompl = new System.Collections.Generic.List<string>();
        var infAd = Filho(serv, "xInfComp") ?? Filho(infDPS, "xInfComp");
        if (!string.IsNullOrWhiteSpace(infAd)) infCompl.Add($"Inf. Cont.: {infAd}");
        // chSubstda is looked up in infDPS first, then in DPS. A key found in either also sets
        // Substituida, which adds the red substitution banner near the end of the page.
        var substituida = Filho(infDPS, "chSubstda") ?? Filho(dps, "chSubstda");
        if (!string.IsNullOrWhiteSpace(substituida)) { infCompl.Add($"NFS-e Subst.: {substituida}"); modelo.Substituida = true; }
        modelo.InformacoesComplementares = infCompl.Count > 0 ? string.Join(" | ", infCompl) : "-";
        // Only the municipal ISSQN amount is filled in, as 0 when absent. The sentence itself
        // states that federal and state amounts are not available.
        modelo.TotaisAproximadosTributos = $"Totais Aproximados dos Tributos cfe. Lei nº 12.741/2012 — Municipais (ISSQN): {FmtMoeda(modelo.IssqnApurado ?? 0)}. Federais e Estaduais não disponíveis neste documento (não constam do XML da nota).";
        return modelo;
    }

    /// <summary>
    /// Uses Brazilian grouping and a decimal comma whatever the process culture is: 1234.5 becomes
    /// 'R$ 1.234,50'.
    /// </summary>
    static string FmtMoeda(decimal v) => "R$ " + v.ToString("N2", new System.Globalization.CultureInfo("pt-BR"));

    /// <summary>
    /// Stacks the sections in one column of bordered boxes, each preceded by a gray title bar from
    /// BlocoTitulo. Optional or alternative sections follow the model's flags: TemDados for
    /// parties, plus IssqnAplicavel, DestinatarioIgualTomador and Substituida.
    /// </summary>
    static byte[] Renderizar(Modelo m)
    {
        // The license is a process-wide QuestPDF setting that has to be in place before
        // GeneratePdf runs; assigning it on each call just repeats the same value.
        QuestPDF.Settings.License = LicenseType.Community;
        // The QR content is the national portal's public consultation address with the access key
        // appended as a query parameter.
        var qrBytes = GerarQrCode($"https://www.nfse.gov.br/ConsultaPublica/?tpc=1&chave={m.ChaveAcesso}");

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Text sizes set later on individual texts override the 8-point default.
                page.Size(PageSizes.A4);
                page.Margin(15, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(8));

                page.Content().Column(col =>
                {
                    // Zero spacing lets each title bar, which has no bottom border, sit directly
                    // on the bordered box below it, so each pair reads as one framed section.
                    col.Spacing(0);

                    // CABEÇALHO
                    col.Item().Border(1).Padding(6).Row(row =>
                    {
                        // Header row: a fixed 150-point logo, a centred title column taking the
                        // remaining width, a 150-point environment column and a 60-point QR code.
                        row.ConstantItem(150).AlignMiddle().Image(LogoNfseBytes).FitArea();
                        row.RelativeItem(1).AlignMiddle().AlignCenter().Column(c2 =>
                        {
                            c2.Item().AlignCenter().Text("DANFSe v2.0").Bold().FontSize(11);
                            c2.Item().AlignCenter().Text("Documento Auxiliar da NFS-e").Bold().FontSize(9);
                            // The warning line appears only when tpAmb was "2".
                            if (m.Homologacao)
                                c2.Item().AlignCenter().Text("NFS-e SEM VALIDADE JURÍDICA").Bold().FontSize(9).FontColor(Colors.Red.Medium);
                        });
                        row.ConstantItem(150).Column(c3 =>
                        {
                            c3.Item().AlignRight().Text($"Município: {m.MunicipioEmit}").FontSize(6);
                            c3.Item().AlignRight().Text($"Ambiente Gerador: {m.AmbienteGerador}").FontSize(6);
                            c3.Item().AlignRight().Text($"Tipo de Ambiente: {(m.Homologacao ? "Homologação" : "Produção")}").FontSize(6);
                        });
                        row.ConstantItem(60).Height(60).Image(qrBytes);
                    });

                    // DADOS DA NFS-e
                    BlocoTitulo(col, "DADOS DA NFS-e");
                    col.Item().Border(1).Padding(4).Column(c =>
                    {
                        c.Item().Text($"CHAVE DE ACESSO DA NFS-e: {m.ChaveAcesso}").FontSize(7);
                        // Each Campo adds an equal-share relative item, so three fields split the
                        // row into thirds.
                        c.Item().PaddingTop(3).Row(r =>
                        {
                            Campo(r, "Número da NFS-e", m.NumeroNFSe);
                            Campo(r, "Competência", m.Competencia);
                            Campo(r, "Data/Hora Emissão NFS-e", m.DataHoraEmissaoNFSe);
                        });
                        c.Item().PaddingTop(2).Row(r =>
                        {
                            Campo(r, "Número da DPS", m.NumeroDPS);
                            Campo(r, "Série da DPS", m.SerieDPS);
                            Campo(r, "Data/Hora Emissão DPS", m.DataHoraEmissaoDPS);
                        });
                        c.Item().PaddingTop(2).Row(r =>
                        {
                            Campo(r, "Emitente da NFS-e", m.EmitenteNFSe);
                            Campo(r, "Situação da NFS-e", m.SituacaoNFSe);
                            Campo(r, "Finalidade", m.Finalidade);
                        });
                    });

                    // PRESTADOR / TOMADOR / DESTINATÁRIO / INTERMEDIÁRIO
                    BlocoPessoa(col, "PRESTADOR / FORNECEDOR", m.Prestador);
                    // A tomador with neither name nor document is replaced by a fixed message.
                    if (m.Tomador.TemDados)
                        BlocoPessoa(col, "TOMADOR / ADQUIRENTE", m.Tomador);
                    else
                        BlocoTextoUnico(col, "TOMADOR / ADQUIRENTE", "TOMADOR/ADQUIRENTE DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e");
                    // Checked before Destinatario.TemDados because the flag is also set when no
                    // dest element exists, in which case Destinatario is an empty Pessoa.
                    if (m.DestinatarioIgualTomador)
                        BlocoTextoUnico(col, "DESTINATÁRIO DA OPERAÇÃO", "O DESTINATÁRIO É O PRÓPRIO TOMADOR/ADQUIRENTE DA OPERAÇÃO");
                    else if (m.Destinatario.TemDados)
                        BlocoPessoa(col, "DESTINATÁRIO DA OPERAÇÃO", m.Destinatario);
                    else
                        BlocoTextoUnico(col, "DESTINATÁRIO DA OPERAÇÃO", "DESTINATÁRIO DA OPERAÇÃO NÃO IDENTIFICADO NA NFS-e");
                    // With no intermediary data, the section is left out entirely rather than
                    // replaced by a message.
                    if (m.Intermediario.TemDados)
                        BlocoPessoa(col, "INTERMEDIÁRIO DA OPERAÇÃO", m.Intermediario);

                    // SERVIÇO PRESTADO
                    BlocoTitulo(col, "SERVIÇO PRESTADO");
                    col.Item().Border(1).Padding(4).Column(c =>
                    {
                        c.Item().Row(r =>
                        {
                            Campo(r, "Código de Tributação Nacional/Municipal", m.CodTributacao);
                            Campo(r, "Código da NBS", m.CodNbs);
                            Campo(r, "Local da Prestação", m.LocalPrestacao);
                        });
                        c.Item().PaddingTop(4).Text("Descrição do Serviço").Bold().FontSize(6).FontColor(CorTextoClaro);
                        c.Item().Text(m.DescricaoServico).FontSize(7);
                    });

                    // TRIBUTAÇÃO MUNICIPAL (ISSQN)
                    if (m.IssqnAplicavel)
                    {
                        // Four values share the second row, so each takes a quarter of the width.
                        BlocoTitulo(col, "TRIBUTAÇÃO MUNICIPAL (ISSQN)");
                        col.Item().Border(1).Padding(4).Column(c =>
                        {
                            c.Item().Row(r =>
                            {
                                Campo(r, "Tipo de Tributação do ISSQN", m.TipoTributacaoIssqn);
                                Campo(r, "Município de Incidência", m.MunicipioIncidenciaIssqn);
                            });
                            c.Item().PaddingTop(2).Row(r =>
                            {
                                Campo(r, "BC ISSQN", FmtMoeda(m.BcIssqn ?? 0));
                                // The rate is printed as stored, with two decimals and a percent
                                // sign and no scaling, so a value of 5 prints as a 5 percent rate.
                                // A missing rate prints '-'.
                                Campo(r, "Alíquota Aplicada", m.AliquotaIssqn is { } al ? $"{al:0.00}%" : "-");
                                Campo(r, "Retenção do ISSQN", m.RetencaoIssqn);
                                Campo(r, "ISSQN Apurado", FmtMoeda(m.IssqnApurado ?? 0));
                            });
                        });
                    }
                    else
                    {
                        BlocoTextoUnico(col, "TRIBUTAÇÃO MUNICIPAL (ISSQN)", "TRIBUTAÇÃO MUNICIPAL (ISSQN) - OPERAÇÃO NÃO SUJEITA AO ISSQN");
                    }

                    // TRIBUTAÇÃO FEDERAL (EXCETO CBS)
                    BlocoTitulo(col, "TRIBUTAÇÃO FEDERAL (EXCETO CBS)");
                    // Absent federal values print as R$ 0,00, not '-'.
                    col.Item().Border(1).Padding(4).Row(r =>
                    {
                        Campo(r, "IRRF", FmtMoeda(m.Irrf ?? 0));
                        Campo(r, "Contrib. Previdenciária Retida", FmtMoeda(m.RetCp ?? 0));
                        Campo(r, "Contrib. Sociais Retidas", FmtMoeda(m.RetCsll ?? 0));
                        Campo(r, "PIS", FmtMoeda(m.Pis ?? 0));
                        Campo(r, "COFINS", FmtMoeda(m.Cofins ?? 0));
                    });

                    // VALOR TOTAL DA NFS-e
                    BlocoTitulo(col, "VALOR TOTAL DA NFS-e");
                    // The totals box reuses the title-bar gray as its background to stand out.
                    col.Item().Border(1).Background(CorCinzaClaro).Padding(4).Column(c =>
                    {
                        c.Item().Row(r =>
                        {
                            Campo(r, "Valor da Operação/Serviço", FmtMoeda(m.ValorOperacao));
                            Campo(r, "Desconto Incondicionado", FmtMoeda(m.DescontoIncondicionado));
                            Campo(r, "Desconto Condicionado", FmtMoeda(m.DescontoCondicionado));
                        });
                        c.Item().PaddingTop(2).Row(r =>
                        {
                            Campo(r, "Total das Retenções (ISSQN/Federais)", FmtMoeda(m.TotalRetencoes));
                            Campo(r, "Valor Líquido da NFS-e", FmtMoeda(m.ValorLiquido));
                            Campo(r, "Total do IBS/CBS", FmtMoeda(m.TotalIbsCbs));
                        });
                        // Grand total from ValorLiquidoTotal, which is vTotNF or the computed net
                        // plus IBS/CBS.
                        c.Item().PaddingTop(4).Text($"VALOR LÍQUIDO DA NFS-e + IBS/CBS: {FmtMoeda(m.ValorLiquidoTotal)}").Bold().FontSize(10);
                    });

                    // INFORMAÇÕES COMPLEMENTARES
                    BlocoTitulo(col, "INFORMAÇÕES COMPLEMENTARES");
                    // MinHeight keeps the box at least 40 points tall even when the text is only
                    // '-'.
                    col.Item().Border(1).Padding(4).MinHeight(40).Column(c =>
                    {
                        c.Item().Text(m.InformacoesComplementares).FontSize(7);
                        // Parse always assigns this text; the ?? only satisfies the nullable field
                        // type.
                        c.Item().PaddingTop(4).Text(m.TotaisAproximadosTributos ?? "").Italic().FontSize(6.5f);
                    });

                    // CANHOTO
                    BlocoTitulo(col, "CANHOTO");
                    col.Item().Border(1).Padding(4).Row(r =>
                    {
                        // Canhoto fields are blanks for handwriting; the empty signature value
                        // prints as '-' through Campo.
                        Campo(r, "Data de Ciência", "___/___/______");
                        Campo(r, "Identificação e Assinatura", "");
                        Campo(r, "Nº NFS-e / Chave NFS-e", m.NumeroNFSe + " / " + m.ChaveAcesso);
                    });

                    // SUBSTITUIÇÃO
                    if (m.Substituida)
                        col.Item().PaddingTop(4).Background(Colors.Red.Lighten4).Border(1).BorderColor(Colors.Red.Medium).Padding(4)
                         .Text("ESTA NFS-e FOI SUBSTITUÍDA").Bold().FontSize(9).FontColor(Colors.Red.Darken2);

                    col.Item().PaddingTop(6).AlignCenter().Text("A autenticidade desta NFS-e pode ser verificada pela leitura do código QR ou pela consulta da chave de acesso no portal nacional da NFS-e.").FontSize(6).FontColor(CorTextoClaro);
                    col.Item().PaddingTop(2).AlignCenter().Text("DANFSe gerado localmente pelo rentaTra a partir do XML autorizado — documento de apoio; o XML é quem tem validade jurídica.").FontSize(6).FontColor(CorTextoClaro);
                });
            });
        });
        // Builds the whole document in memory and returns its bytes. Layout errors thrown here are
        // caught by GerarPdf.
        return doc.GeneratePdf();
    }

    /// <summary>
    /// Draws a gray title bar bordered on three sides only. The next item's full border supplies
    /// the line beneath it, so a title should be followed by a bordered item to close the frame.
    /// </summary>
    static void BlocoTitulo(ColumnDescriptor col, string titulo)
    {
        col.Item().Background(CorCinzaClaro).BorderLeft(1).BorderRight(1).BorderTop(1)
            .Padding(3)
            .Text(titulo).Bold().FontSize(7);
    }

    /// <summary>
    /// A titled section whose body is one italic message, used for missing parties, the
    /// destinatário text and ISSQN not applying.
    /// </summary>
    static void BlocoTextoUnico(ColumnDescriptor col, string titulo, string texto)
    {
        BlocoTitulo(col, titulo);
        col.Item().Border(1).Padding(4).Text(texto).Italic().FontSize(7);
    }

    /// <summary>
    /// The document field is always drawn, and IM and phone only when present, then the name in
    /// bold. The municipality/e-mail row is drawn only if at least one of them exists, so no empty
    /// row appears. Fields are relative items, so a row with one field spans the full width.
    /// </summary>
    static void BlocoPessoa(ColumnDescriptor col, string titulo, Pessoa p)
    {
        BlocoTitulo(col, titulo);
        col.Item().Border(1).Padding(4).Column(c =>
        {
            c.Item().Row(r =>
            {
                Campo(r, "CNPJ/CPF/NIF", p.Documento ?? "-");
                if (!string.IsNullOrWhiteSpace(p.Im)) Campo(r, "Inscrição Municipal", p.Im);
                if (!string.IsNullOrWhiteSpace(p.Telefone)) Campo(r, "Telefone", p.Telefone);
            });
            c.Item().PaddingTop(2).Text(p.Nome ?? "-").Bold().FontSize(7);
            if (!string.IsNullOrWhiteSpace(p.MunicipioUf) || !string.IsNullOrWhiteSpace(p.Email))
            {
                c.Item().PaddingTop(2).Row(r =>
                {
                    if (!string.IsNullOrWhiteSpace(p.MunicipioUf)) Campo(r, "Município/UF", p.MunicipioUf);
                    if (!string.IsNullOrWhiteSpace(p.Email)) Campo(r, "E-mail", p.Email);
                });
            }
        });
    }

    /// <summary>
    /// Adds a label/value pair as an equal-share column of the row. A blank or null value prints
    /// '-', so callers can pass raw optional strings.
    /// </summary>
    static void Campo(RowDescriptor row, string label, string? valor)
    {
        row.RelativeItem().Column(c =>
        {
            c.Item().Text(label).FontSize(6).FontColor(CorTextoClaro);
            c.Item().Text(string.IsNullOrWhiteSpace(valor) ? "-" : valor).FontSize(7);
        });
    }

    /// <summary>
    /// Encodes the text as a PNG QR code with medium error correction at 10 pixels per module. The
    /// generator and the code data are disposed once the PNG bytes exist.
    /// </summary>
    static byte[] GerarQrCode(string conteudo)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(10, true);
    }

    /// <summary>
    /// Display-ready strings for one party. TemDados counts only name and document, so a party with
    /// just an address, phone or e-mail is treated as absent.
    /// </summary>
    private class Pessoa
    {
        public string? Documento, Im, Telefone, Nome, MunicipioUf, Email;
        public bool TemDados => !string.IsNullOrWhiteSpace(Nome) || !string.IsNullOrWhiteSpace(Documento);
    }

    /// <summary>
    /// Everything the renderer shows, filled by Parse. String fields start empty and the Pessoa
    /// fields start as empty objects, so rendering needs no null checks. IssqnAplicavel starts
    /// true, but Parse always overwrites it.
    /// </summary>
    private class Modelo
    {
        public bool Homologacao, DestinatarioIgualTomador;
        /// <summary>
        /// Nullable amounts keep absent apart from zero until rendering. The non-nullable amounts
        /// below get 0 from ParseValor when missing.
        /// </summary>
        public decimal? BcIssqn, AliquotaIssqn, IssqnApurado;
        public decimal ValorOperacao, DescontoIncondicionado, DescontoCondicionado, TotalRetencoes, ValorLiquido, TotalIbsCbs, ValorLiquidoTotal;
        public decimal? Irrf, RetCp, RetCsll, Pis, Cofins;
        public string? TotaisAproximadosTributos;
        public bool Substituida;
        public string MunicipioEmit = "", AmbienteGerador = "", ChaveAcesso = "", NumeroNFSe = "", Competencia = "", DataHoraEmissaoNFSe = "";
        public string NumeroDPS = "", SerieDPS = "", DataHoraEmissaoDPS = "", EmitenteNFSe = "", SituacaoNFSe = "", Finalidade = "";
        public Pessoa Prestador = new(), Tomador = new(), Destinatario = new(), Intermediario = new();
        public string CodTributacao = "", CodNbs = "", LocalPrestacao = "", DescricaoServico = "";
        public bool IssqnAplicavel = true;
        public string TipoTributacaoIssqn = "", MunicipioIncidenciaIssqn = "", RetencaoIssqn = "", InformacoesComplementares = "";
    }
}
