using rentaTra.Agente.Services;

namespace rentaTra.Agente.Tests;

// Contra o substituto do Google em execução (stubs/iniciar.sh); o navegador é stubs/navegador/xdg-open.
public class GoogleDriveTests
{
    // A company of its own each run, so the folders below it are this run's only.
    private static readonly string Cnpj = (DateTime.UtcNow.Ticks % 100_000_000_000_000).ToString("D14");
    private static readonly string PastaDrive = Path.Combine(Path.GetTempPath(), "rentatra-servidores", "drive");

    public GoogleDriveTests()
    {
        // The sign-in opens the browser stand-in: stubs/navegador goes first on PATH. The test
        // assembly's own folder is inside the repo.
        var pasta = new DirectoryInfo(Path.GetDirectoryName(typeof(GoogleDriveTests).Assembly.Location)!);
        while (!Directory.Exists(Path.Combine(pasta.FullName, "stubs", "navegador"))) pasta = pasta.Parent!;
        var navegador = Path.Combine(pasta.FullName, "stubs", "navegador");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(navegador))
            Environment.SetEnvironmentVariable("PATH", navegador + Path.PathSeparator + path);
    }

    private static string ArquivoLocal(string nome, string xml)
    {
        var caminho = Path.Combine(Path.GetTempPath(), nome + ".xml");
        File.WriteAllText(caminho, xml);
        return caminho;
    }

    [Fact]
    public async Task Conectar_EnviaParaPastasEspelhadas_DesconectadoFalha()
    {
        var drive = new GoogleDriveService();
        await drive.ConectarAsync();
        Assert.True(drive.EstaConectado());
        Assert.True(new GoogleDriveService().EstaConectado());

        var nota = "NFE-" + Guid.NewGuid().ToString("N");
        var xml = $"<nfeProc><chave>{nota}</chave></nfeProc>";
        await drive.UploadXmlOrganizadoAsync(ArquivoLocal(nota, xml), nota, Cnpj, "NFE", "NOTAS", dataReferencia: new DateTime(2026, 3, 5));
        Assert.Equal(xml, File.ReadAllText(Path.Combine(PastaDrive, "rentaTra", Cnpj, "NFE", "NOTAS", "2026-03", nota + ".xml")));

        // After a restart (no folder ids in memory) the folders are found again, not made twice.
        var evento = "EVT-" + Guid.NewGuid().ToString("N");
        await new GoogleDriveService().UploadXmlOrganizadoAsync(ArquivoLocal(evento, "<procEvento/>"), evento, Cnpj, "NFE", "EVENTOS");
        Assert.True(File.Exists(Path.Combine(PastaDrive, "rentaTra", Cnpj, "NFE", "EVENTOS", evento + ".xml")));
        Assert.Single(Directory.GetDirectories(Path.Combine(PastaDrive, "rentaTra"), Cnpj + "*"));
        Assert.Single(Directory.GetDirectories(Path.Combine(PastaDrive, "rentaTra", Cnpj), "NFE*"));

        drive.Desconectar();
        Assert.False(drive.EstaConectado());
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            drive.UploadXmlOrganizadoAsync(ArquivoLocal(nota, xml), nota, Cnpj, "NFE", "NOTAS"));
    }
}
