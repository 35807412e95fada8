// Stands in for Nancy's self host, which no registry here serves: it runs a bootstrapper on ASP.NET Core's Kestrel.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        private readonly DefaultNancyBootstrapper _bootstrapper;
        private readonly Uri[] _baseUris;
        private WebApplication _application;

        public NancyHost(DefaultNancyBootstrapper bootstrapper, params Uri[] baseUris)
        {
            _bootstrapper = bootstrapper;
            _baseUris = baseUris;
        }

        public void Start()
        {
            _bootstrapper.Initialise();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton<IHostLifetime, HostLifetime>();
            builder.WebHost.UseUrls(_baseUris.Select(uri => uri.ToString()).ToArray());
            _application = builder.Build();
            _application.Run(HandleAsync);
            _application.StartAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            _application?.StopAsync().GetAwaiter().GetResult();
            _application?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        private async Task HandleAsync(HttpContext http)
        {
            var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            body.Position = 0;
            // Only URL-encoded bodies fill Form; Nancy also parses multipart form data, which here
            // reaches modules only as the raw Body.
            var form = http.Request.ContentType?.StartsWith("application/x-www-form-urlencoded") == true
                ? QueryHelpers.ParseQuery(Encoding.UTF8.GetString(body.ToArray()))
                : new Dictionary<string, StringValues>();
            var context = await _bootstrapper.HandleAsync(new Request
            {
                Method = http.Request.Method,
                Path = http.Request.Path,
                Url = http.Request.GetDisplayUrl(),
                Headers = http.Request.Headers,
                Query = new DynamicDictionary(http.Request.Query),
                Form = new DynamicDictionary(form),
                Body = body,
                UserHostAddress = http.Connection.RemoteIpAddress?.ToString()
            });
            http.Response.StatusCode = (int)context.Response.StatusCode;
            http.Response.ContentType = context.Response.ContentType;
            foreach (var header in context.Response.Headers)
            {
                http.Response.Headers[header.Key] = header.Value;
            }
            // Contents is written as one string, where Nancy's response writes its contents to the
            // output stream through a delegate.
            await http.Response.WriteAsync(context.Response.Contents);
        }

        // Leaves the process's signals to the program that starts the host.
        private class HostLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
