// Stand-in for the ASP.NET Core 6+ minimal API (WebApplication, MapGet/MapPost, Results, Headers.Origin),
// handed on to ASP.NET Core 2.3 (Kestrel, hosting and DI), which runs on net48.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace Microsoft.AspNetCore.Builder
{
    public sealed class WebApplicationBuilder
    {
        internal WebApplicationBuilder() { }

        public IWebHostBuilder WebHost { get; } = new WebHostBuilder().UseKestrel();
        public IServiceCollection Services { get; } = new ServiceCollection();

        public WebApplication Build()
        {
            var app = new WebApplication();
            var servicos = Services;
            WebHost.ConfigureServices(s => { foreach (var d in servicos) s.Add(d); });
            WebHost.Configure(a => a.Run(ctx => app.Executar(ctx, 0)));
            app.Host = WebHost.Build();
            return app;
        }
    }

    public sealed class WebApplication
    {
        private readonly List<Func<HttpContext, Func<Task>, Task>> _middlewares = new();
        private readonly List<(string Metodo, string Rota, Delegate Handler)> _rotas = new();

        internal IWebHost Host { get; set; } = null!;

        internal WebApplication() { }

        public static WebApplicationBuilder CreateBuilder() => new();

        public WebApplication Use(Func<HttpContext, Func<Task>, Task> middleware)
        {
            _middlewares.Add(middleware);
            return this;
        }

        public WebApplication MapGet(string pattern, Delegate handler) => Mapear("GET", pattern, handler);

        public WebApplication MapPost(string pattern, Delegate handler) => Mapear("POST", pattern, handler);

        /// <summary>Inicia o Kestrel e bloqueia até o host parar.</summary>
        public void Run() => Host.Run();

        private WebApplication Mapear(string metodo, string rota, Delegate handler)
        {
            _rotas.Add((metodo, "/" + rota.Trim('/'), handler));
            return this;
        }

        internal Task Executar(HttpContext ctx, int i) =>
            i < _middlewares.Count ? _middlewares[i](ctx, () => Executar(ctx, i + 1)) : Despachar(ctx);

        private async Task Despachar(HttpContext ctx)
        {
            string caminho = "/" + ctx.Request.Path.Value?.Trim('/');
            // Routes match the whole path literally, ignoring case and outer slashes, so unlike
            // ASP.NET Core a pattern segment such as {id} is never a route parameter here.
            var naRota = _rotas.Where(r => string.Equals(r.Rota, caminho, StringComparison.OrdinalIgnoreCase)).ToList();
            if (naRota.Count == 0) { ctx.Response.StatusCode = 404; return; }
            var rota = naRota.FirstOrDefault(r => string.Equals(r.Metodo, ctx.Request.Method, StringComparison.OrdinalIgnoreCase));
            if (rota.Handler == null) { ctx.Response.StatusCode = 405; return; }

            var parametros = rota.Handler.Method.GetParameters();
            var args = new object?[parametros.Length];
            for (int i = 0; i < parametros.Length; i++)
            {
                var (ok, valor) = await Vincular(ctx, parametros[i]);
                if (!ok) { ctx.Response.StatusCode = 400; return; }
                args[i] = valor;
            }

            object? retorno;
            try { retorno = rota.Handler.DynamicInvoke(args); }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }

            if (retorno is Task tarefa)
            {
                await tarefa;
                var tipo = tarefa.GetType();
                retorno = tipo.IsGenericType && tipo.GetGenericArguments()[0].Name != "VoidTaskResult"
                    ? tipo.GetProperty("Result")!.GetValue(tarefa)
                    : null;
            }

            switch (retorno)
            {
                case IResult r: await r.ExecuteAsync(ctx); break;
                case null: break;
                // A returned string is serialized as a JSON string with status 200, whereas
                // ASP.NET Core writes a returned string as text/plain.
                default: await Results.Json(ctx, 200, retorno); break;
            }
        }

        // Serviço registrado (escopo da requisição), tipo simples da query string, tipo complexo do corpo JSON.
        private static async Task<(bool, object?)> Vincular(HttpContext ctx, ParameterInfo p)
        {
            var tipo = p.ParameterType;
            var servico = ctx.RequestServices.GetService(tipo);
            if (servico != null) return (true, servico);

            var simples = Nullable.GetUnderlyingType(tipo) ?? tipo;
            // Only strings and primitive types are read from the query string, and route values
            // are never used; ASP.NET Core also binds types such as decimal, Guid and DateTime
            // from the query, which in this stub fall through to the JSON body instead.
            if (simples == typeof(string) || simples.IsPrimitive)
            {
                string? texto = ctx.Request.Query[p.Name!];
                if (string.IsNullOrEmpty(texto))
                    return (p.HasDefaultValue || simples != tipo, p.HasDefaultValue ? p.DefaultValue : null);
                try
                {
                    object valor = Convert.ChangeType(texto, simples, System.Globalization.CultureInfo.InvariantCulture);
                    return (true, valor);
                }
                catch (Exception ex) when (ex is FormatException or OverflowException) { return (false, null); }
            }

            try
            {
                var corpo = await JsonSerializer.DeserializeAsync(ctx.Request.Body, tipo, Results.OpcoesJson);
                return (corpo != null, corpo);
            }
            catch (JsonException) { return (false, null); }
        }
    }
}

namespace Microsoft.AspNetCore.Http
{
    public interface IResult
    {
        Task ExecuteAsync(HttpContext httpContext);
    }

    public static class Results
    {
        internal static readonly JsonSerializerOptions OpcoesJson = new(JsonSerializerDefaults.Web);

        public static IResult Ok(object? value = null) => new Resultado(200, value);

        public static IResult BadRequest(object? error = null) => new Resultado(400, error);

        internal static Task Json(HttpContext ctx, int status, object valor)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return JsonSerializer.SerializeAsync(ctx.Response.Body, valor, valor.GetType(), OpcoesJson);
        }

        private sealed class Resultado(int status, object? valor) : IResult
        {
            public Task ExecuteAsync(HttpContext httpContext)
            {
                if (valor == null)
                {
                    httpContext.Response.StatusCode = status;
                    return Task.CompletedTask;
                }
                return Json(httpContext, status, valor);
            }
        }
    }

    public static class HeaderDictionaryTypeExtensions
    {
        extension(IHeaderDictionary headers)
        {
            public StringValues Origin => headers["Origin"];
        }
    }
}
