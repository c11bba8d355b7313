/*
 * Keeps uploaded X509 certificates in memory under a random token, so later calls can use them
 * without resending the file, and reads certificates that have private keys from the Windows
 * personal stores. Armazenar caches two entries per token: the certificate itself and a CertInfo
 * summary built by ExtrairInfo. Both expire 15 minutes after being stored. ObterCert and ObterInfo
 * read them back, and Remover drops both. The store lookups check CurrentUser before LocalMachine.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Caching.Memory;

namespace rentaTra.Services;

// ===========================================================================
//  MEMÓRIA DE CERTIFICADOS
//  Guarda certificados carregados por token para não ter que reenviar o
//  arquivo em toda emissão. Expiração automática após 15 minutos.
// ===========================================================================

public class CertificadoStore
{
    private readonly IMemoryCache _cache;
    public CertificadoStore(IMemoryCache cache) => _cache = cache;

    public record CertInfo(
        string Token,
        string Thumbprint,
        string Nome,
        string Cnpj,
        DateTime ValidadeAte,
        bool TemChavePrivada,
        bool Expirado
    );

    public CertInfo Armazenar(X509Certificate2 certCompleto)
    {
        // The "N" format gives 32 hex digits with no hyphens, used as the suffix of both cache
        // keys.
        var token = Guid.NewGuid().ToString("N");
        var info = ExtrairInfo(token, certCompleto);

        _cache.Set("cert_obj_" + token, certCompleto, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(15),
            PostEvictionCallbacks =
            {
                new PostEvictionCallbackRegistration
                {
                    // Disposes the certificate whenever its entry leaves the cache, including
                    // through Remover, so a reference obtained from ObterCert may already be
                    // disposed later.
                    EvictionCallback = (_, val, _, _) =>
                    {
                        (val as X509Certificate2)?.Dispose();
                    }
                }
            }
        });
        // This entry has no eviction callback and runs on its own 15-minute timer, separate from
        // the certificate entry.
        _cache.Set("cert_info_" + token, info, TimeSpan.FromMinutes(15));

        return info;
    }

    public X509Certificate2? ObterCert(string? token)
    {
        // A null token makes the key "cert_obj_", which Armazenar never sets, so the result is
        // null.
        return _cache.TryGetValue("cert_obj_" + token, out X509Certificate2? c) ? c : null;
    }

    public CertInfo? ObterInfo(string? token)
    {
        return _cache.TryGetValue("cert_info_" + token, out CertInfo? c) ? c : null;
    }

    public void Remover(string token)
    {
        _cache.Remove("cert_obj_" + token);
        _cache.Remove("cert_info_" + token);
    }

    // Busca certificado no repositório Windows pelo thumbprint
    public static X509Certificate2? BuscarNaWindowsStore(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        // Only the first match is checked; if it has no private key, the search falls through to
        // the machine store.
        if (found.Count > 0 && found[0].HasPrivateKey) return found[0];

        // Any failure opening or searching the machine store is swallowed, and the method returns
        // null.
        try
        {
            using var storeMaquina = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            storeMaquina.Open(OpenFlags.ReadOnly);
            var foundMaquina = storeMaquina.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            if (foundMaquina.Count > 0 && foundMaquina[0].HasPrivateKey) return foundMaquina[0];
        }
        catch { }
        return null;
    }

    // Lista certificados disponíveis no repositório Windows (com chave privada)
    public static List<CertInfo> ListarDisponiveis()
    {
        // Certificates already taken from CurrentUser are skipped when they reappear in
        // LocalMachine. Thumbprints are compared ignoring case.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lista = new List<CertInfo>();

        void AdicionarDoStore(StoreLocation local)
        {
            try
            {
                using var store = new X509Store(StoreName.My, local);
                store.Open(OpenFlags.ReadOnly);
                foreach (var c in store.Certificates)
                {
                    if (!c.HasPrivateKey) continue;
                    if (!vistos.Add(c.Thumbprint)) continue;
                    var info = ExtrairInfo("preview", c);
                    // Certificates whose Subject has no run of 14 digits are left out.
                    if (string.IsNullOrEmpty(info.Cnpj)) continue;
                    lista.Add(info);
                }
            }
            catch { }
        }

        AdicionarDoStore(StoreLocation.CurrentUser);
        AdicionarDoStore(StoreLocation.LocalMachine);

        // false sorts before true, so unexpired certificates come first, each group ordered by
        // name.
        return lista.OrderBy(c => c.Expirado).ThenBy(c => c.Nome).ToList();
    }

    private static CertInfo ExtrairInfo(string token, X509Certificate2 cert)
    {
        // Takes the first comma-separated part starting with "CN=" and strips the prefix, so
        // "CN=Loja A, O=B" gives "Loja A". Without a CN part, the whole Subject is used.
        var cn = cert.Subject.Split(',')
            .Select(p => p.Trim())
            .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            ?.Replace("CN=", "").Replace("cn=", "") ?? cert.Subject;

        // CNPJ: primeira sequência de 14 dígitos no Subject
        var m = Regex.Match(cert.Subject, @"\d{14}");
        var cnpj = m.Success ? m.Value : "";

        // Expirado is computed once, comparing local now with NotAfter, so a cached CertInfo keeps
        // its value even after the certificate expires.
        return new CertInfo(
            Token: token,
            Thumbprint: cert.Thumbprint,
            Nome: cn,
            Cnpj: cnpj,
            ValidadeAte: cert.NotAfter,
            TemChavePrivada: cert.HasPrivateKey,
            Expirado: DateTime.Now > cert.NotAfter
        );
    }
}
