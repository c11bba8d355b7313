// Substituto da rentaTra.Api (api.portalnotas.example): login, licença, empresas, máquinas e o pedido de processamento.
// Os dados ficam em rentatra-api.json na pasta de dados, lido e gravado a cada pedido.
// A licença é sempre recusada: nada aqui ativa uma licença.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class RentatraApi
{
    private const string Host = "api.portalnotas.example";
    private const string Arquivo = "rentatra-api.json";
    private const string MensagemLicenca = "Nenhum plano ativo para este cliente.";

    private static readonly object Trava = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static void Mapear(WebApplication app, string pastaDados)
    {
        string caminho = Path.Combine(pastaDados, Arquivo);

        app.MapPost("/api/auth/login", (LoginPedido p) => ComDados(caminho, d =>
        {
            var u = d.Usuarios.FirstOrDefault(x => string.Equals(x.Email, p.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (u == null || !SenhaConfere(u, p.Senha ?? ""))
                return Erro(401, "E-mail ou senha inválidos.");
            return Results.Ok(new { mensagem = "Login realizado.", clienteId = u.ClienteId, nome = u.Nome });
        })).RequireHost(Host);

        app.MapGet("/api/licenca/verificar", (int clienteId) => ComDados(caminho, d =>
        {
            if (!d.Usuarios.Any(u => u.ClienteId == clienteId)) return Erro(404, "Cliente não encontrado.");
            return Results.Ok(new
            {
                licencaAtiva = false,
                status = "Inativa",
                plano = "Sem plano",
                limiteCnpjs = 0,
                cnpjsAtivos = d.Empresas.Count(e => e.ClienteId == clienteId),
                limiteMaquinas = 0,
                maquinasAtivas = d.Maquinas.Count(m => m.ClienteId == clienteId && m.Autorizada),
                podeBaixarNFe = false,
                podeBaixarNFSe = false,
                podeEnviarGoogleDrive = false,
                validade = (DateTime?)null,
                mensagem = MensagemLicenca
            });
        })).RequireHost(Host);

        app.MapGet("/api/licenca/cnpjs", (int clienteId) => ComDados(caminho, d =>
        {
            if (!d.Usuarios.Any(u => u.ClienteId == clienteId)) return Erro(404, "Cliente não encontrado.");
            return Results.Ok(d.Empresas.Where(e => e.ClienteId == clienteId).ToList());
        })).RequireHost(Host);

        app.MapPost("/api/licenca/cnpj", (EmpresaPedido p) => ComDados(caminho, d =>
        {
            if (!d.Usuarios.Any(u => u.ClienteId == p.ClienteId)) return Erro(404, "Cliente não encontrado.");
            return Erro(403, MensagemLicenca + " Não é possível adicionar empresas.");
        })).RequireHost(Host);

        app.MapPost("/api/licenca/cnpj/atualizar", (EmpresaPedido p) => ComDados(caminho, d =>
        {
            var e = d.Empresas.FirstOrDefault(x => x.ClienteId == p.ClienteId && x.Cnpj == Digitos(p.Cnpj));
            if (e == null) return Erro(404, "Empresa não encontrada.");
            e.RazaoSocial = p.RazaoSocial;
            e.MonitorarNFe = p.MonitorarNFe;
            e.MonitorarNFSe = p.MonitorarNFSe;
            e.MonitorarCTe = p.MonitorarCTe;
            e.ManifestarCienciaAutomatica = p.ManifestarAutomatica;
            d.Alterado = true;
            return Results.Ok(new { mensagem = "Empresa atualizada." });
        })).RequireHost(Host);

        app.MapPost("/api/licenca/cnpj/remover", (EmpresaPedido p) => ComDados(caminho, d =>
        {
            int removidas = d.Empresas.RemoveAll(x => x.ClienteId == p.ClienteId && x.Cnpj == Digitos(p.Cnpj));
            if (removidas == 0) return Erro(404, "Empresa não encontrada.");
            d.Alterado = true;
            return Results.Ok(new { mensagem = "Empresa removida." });
        })).RequireHost(Host);

        app.MapPost("/api/licenca/maquina", (RegistroMaquinaPedido p) => ComDados(caminho, d =>
        {
            if (!d.Usuarios.Any(u => u.ClienteId == p.ClienteId)) return Erro(404, "Cliente não encontrado.");
            if (string.IsNullOrWhiteSpace(p.MaquinaId)) return Erro(400, "Identificador da máquina ausente.");
            var m = d.Maquinas.FirstOrDefault(x => x.ClienteId == p.ClienteId && x.Identificador == p.MaquinaId);
            if (m == null)
            {
                m = new Maquina { Id = d.Maquinas.Select(x => x.Id).DefaultIfEmpty().Max() + 1, ClienteId = p.ClienteId, Identificador = p.MaquinaId! };
                d.Maquinas.Add(m);
            }
            m.NomeComputador = p.NomeComputador;
            m.VersaoAgente = p.VersaoAgente;
            m.Autorizada = true;
            m.UltimoRegistro = DateTime.UtcNow;
            d.Alterado = true;
            return Results.Ok(new { mensagem = "Máquina registrada.", maquinaId = m.Id });
        })).RequireHost(Host);

        app.MapPost("/api/licenca/maquina/desautorizar", (DesautorizarPedido p) => ComDados(caminho, d =>
        {
            var m = d.Maquinas.FirstOrDefault(x => x.ClienteId == p.ClienteId && x.Id == p.MaquinaId);
            if (m == null) return Erro(404, "Máquina não encontrada.");
            m.Autorizada = false;
            d.Alterado = true;
            return Results.Ok(new { mensagem = "Máquina desautorizada." });
        })).RequireHost(Host);

        // A licença decide: sem licença ativa nenhum processamento é autorizado.
        app.MapPost("/api/processamento/iniciar", (ProcessamentoPedido p) => ComDados(caminho, d =>
        {
            if (!d.Usuarios.Any(u => u.ClienteId == p.ClienteId)) return Erro(404, "Cliente não encontrado.");
            return Erro(403, MensagemLicenca + " Processamento não autorizado.");
        })).RequireHost(Host);
    }

    // Lê o arquivo, executa a ação e grava de volta se algo mudou, um pedido por vez.
    private static IResult ComDados(string caminho, Func<Dados, IResult> acao)
    {
        lock (Trava)
        {
            var dados = File.Exists(caminho)
                ? JsonSerializer.Deserialize<Dados>(File.ReadAllText(caminho), Json) ?? new Dados()
                : new Dados();
            var resultado = acao(dados);
            if (dados.Alterado)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
                File.WriteAllText(caminho + ".tmp", JsonSerializer.Serialize(dados, Json));
                File.Move(caminho + ".tmp", caminho, true);
            }
            return resultado;
        }
    }

    private static IResult Erro(int status, string mensagem) => Results.Json(new { mensagem }, statusCode: status);

    private static string Digitos(string? texto) => new((texto ?? "").Where(char.IsDigit).ToArray());

    // Senha guardada como PBKDF2-SHA256 (100.000 iterações) com sal, ambos em Base64.
    private static bool SenhaConfere(Usuario u, string senha)
    {
        var hash = Rfc2898DeriveBytes.Pbkdf2(senha, Convert.FromBase64String(u.SenhaSal), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(u.SenhaHash));
    }

    private sealed class Dados
    {
        public List<Usuario> Usuarios { get; set; } = new();
        public List<Empresa> Empresas { get; set; } = new();
        public List<Maquina> Maquinas { get; set; } = new();
        [System.Text.Json.Serialization.JsonIgnore] public bool Alterado { get; set; }
    }

    private sealed class Usuario
    {
        public int ClienteId { get; set; }
        public string Email { get; set; } = "";
        public string Nome { get; set; } = "";
        public string SenhaSal { get; set; } = "";
        public string SenhaHash { get; set; } = "";
    }

    private sealed class Empresa
    {
        public int ClienteId { get; set; }
        public string Cnpj { get; set; } = "";
        public string? RazaoSocial { get; set; }
        public long? UltimoNsuNFe { get; set; }
        public long? UltimoNsuNFSe { get; set; }
        public long? UltimoNsuCTe { get; set; }
        public DateTime? ProximaConsultaPermitidaNFe { get; set; }
        public DateTime? ProximaConsultaPermitidaNFSe { get; set; }
        public DateTime? ProximaConsultaPermitidaCTe { get; set; }
        public bool MonitorarNFe { get; set; }
        public bool MonitorarNFSe { get; set; }
        public bool MonitorarCTe { get; set; }
        public bool ManifestarCienciaAutomatica { get; set; }
    }

    private sealed class Maquina
    {
        public int Id { get; set; }
        public int ClienteId { get; set; }
        public string Identificador { get; set; } = "";
        public string? NomeComputador { get; set; }
        public string? VersaoAgente { get; set; }
        public bool Autorizada { get; set; }
        public DateTime UltimoRegistro { get; set; }
    }

    private sealed record LoginPedido(string? Email, string? Senha);
    private sealed record EmpresaPedido(int ClienteId, string? Cnpj, string? RazaoSocial, bool MonitorarNFe, bool MonitorarNFSe, bool MonitorarCTe, bool ManifestarAutomatica);
    private sealed record ProcessamentoPedido(int ClienteId);

    // "maquinaId" é o identificador (texto) ao registrar e o número da máquina ao desautorizar.
    private sealed record RegistroMaquinaPedido(int ClienteId, string? MaquinaId, string? NomeComputador, string? VersaoAgente);
    private sealed record DesautorizarPedido(int ClienteId, int MaquinaId);
}
