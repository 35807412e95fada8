// Stands in for an Elasticsearch server, which cannot be installed here: it answers only what NEST 7.17.5 sends
// for this project, and keeps its indices and their documents in memory.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Documents = System.Collections.Concurrent.ConcurrentDictionary<string, string>;

namespace Elasticsearch
{
    public static class ElasticsearchStandIn
    {
        public static ConcurrentDictionary<string, Documents> Indices { get; } =
            new ConcurrentDictionary<string, Documents>();

        public static void Main(string[] args)
        {
            var application = Start(args.FirstOrDefault() ?? "http://localhost:9200/");
            Console.WriteLine($"Elasticsearch stand-in listening on {application.Urls.First()}");
            application.WaitForShutdown();
        }

        public static WebApplication Start(string url)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var application = builder.Build();
            application.Urls.Add(url);
            application.Use((context, next) =>
            {
                context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
                return next(context);
            });
            application.MapGet("/", () => Results.Json(new { version = new { number = "7.17.5" }, tagline = "You Know, for Search" }));
            application.MapMethods("/{index}", new[] { "HEAD" }, (string index) => Indices.ContainsKey(index) ? Results.Ok() : Results.NotFound());
            // Putting an index that already exists acknowledges again and keeps its documents;
            // Elasticsearch answers 400 with resource_already_exists_exception instead.
            application.MapPut("/{index}", (string index) =>
            {
                Indices.TryAdd(index, new Documents());
                return Results.Json(new { acknowledged = true, index });
            });
            application.MapPost("/{index}/_doc", (string index, HttpRequest request) => Store(index, Guid.NewGuid().ToString("N"), request));
            // Always answers 201 with result "created", even when the id already held a document,
            // which Elasticsearch reports as 200 with "updated"; the old document is overwritten
            // either way.
            application.MapPut("/{index}/_doc/{id}", (string index, string id, HttpRequest request) => Store(index, id, request));
            application.Start();
            return application;
        }

        private static async Task<IResult> Store(string index, string id, HttpRequest request)
        {
            var document = await new StreamReader(request.Body).ReadToEndAsync();
            Indices.GetOrAdd(index, _ => new Documents())[id] = document;
            Console.WriteLine($"{index}/{id}: {document}");
            return Results.Json(new { _index = index, _id = id, result = "created" }, statusCode: 201);
        }
    }
}
