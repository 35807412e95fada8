// Stands in for the Nancy framework, which no registry here serves: the bootstrapper, container, pipelines and engine.
using Nancy.Bootstrapper;
using Nancy.Configuration;
using Nancy.ErrorHandling;
using Nancy.TinyIoc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Nancy
{
    public class DefaultNancyBootstrapper
    {
        private readonly TinyIoCContainer _container = new TinyIoCContainer();
        private readonly INancyEnvironment _environment = new NancyEnvironment();
        private readonly IPipelines _pipelines = new Pipelines();
        private Type[] _moduleTypes;

        public virtual void Configure(INancyEnvironment environment)
        {
        }

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }

        internal void Initialise()
        {
            ConfigureApplicationContainer(_container);
            Configure(_environment);
            ApplicationStartup(_container, _pipelines);
            _moduleTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => assembly.GetReferencedAssemblies().Any(name => name.Name == "Nancy"))
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.IsSubclassOf(typeof(NancyModule)) && !type.IsAbstract)
                .ToArray();
        }

        internal async Task<NancyContext> HandleAsync(Request request)
        {
            var context = new NancyContext { Request = request, Environment = _environment };
            var pipelines = new Pipelines(_pipelines);
            RequestStartup(_container, pipelines, context);
            try
            {
                context.Response = pipelines.BeforeRequest.Select(item => item(context)).FirstOrDefault(response => response != null)
                    ?? await RouteAsync(context);
            }
            catch (Exception exception)
            {
                context.Response = pipelines.OnError.Select(item => item(context, exception)).OfType<Response>().FirstOrDefault();
                if (context.Response == null)
                {
                    context.Response = HttpStatusCode.InternalServerError;
                    context.Items["ERROR_EXCEPTION"] = new RequestExecutionException(exception);
                }
            }
            pipelines.AfterRequest.ForEach(item => item(context));
            // Only the one handler registered in the container for IStatusCodeHandler is asked,
            // and none when nothing is registered; Nancy finds and asks every status code handler
            // implementation itself.
            var handler = _container.Resolve(typeof(IStatusCodeHandler)) as IStatusCodeHandler;
            if (handler != null && handler.HandlesStatusCode(context.Response.StatusCode, context))
            {
                handler.Handle(context.Response.StatusCode, context);
            }
            return context;
        }

        private async Task<Response> RouteAsync(NancyContext context)
        {
            foreach (var type in _moduleTypes)
            {
                var module = (NancyModule)_container.Resolve(type);
                // Matches only literal paths, ignoring case and a trailing slash, and hands the
                // handler context.Parameters, which stays empty; Nancy also matches segments such
                // as {name} and captures them as parameters.
                var route = module.Routes.FirstOrDefault(candidate => candidate.Method == context.Request.Method
                    && string.Equals(candidate.Path.TrimEnd('/'), context.Request.Path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
                if (route.Handler != null)
                {
                    module.Context = context;
                    var result = await route.Handler(context.Parameters);
                    return result as Response ?? (result is HttpStatusCode statusCode ? statusCode : (Response)result?.ToString());
                }
            }
            return HttpStatusCode.NotFound;
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        Pipeline<Func<NancyContext, Response>> BeforeRequest { get; set; }
        Pipeline<Action<NancyContext>> AfterRequest { get; set; }
        Pipeline<Func<NancyContext, Exception, object>> OnError { get; set; }
    }

    public class Pipeline<T> : List<T>
    {
        public void AddItemToEndOfPipeline(T item) => Add(item);

        public static Pipeline<T> operator +(Pipeline<T> pipeline, T item)
        {
            pipeline.AddItemToEndOfPipeline(item);
            return pipeline;
        }
    }

    internal class Pipelines : IPipelines
    {
        public Pipelines()
        {
        }

        public Pipelines(IPipelines pipelines)
        {
            BeforeRequest.AddRange(pipelines.BeforeRequest);
            AfterRequest.AddRange(pipelines.AfterRequest);
            OnError.AddRange(pipelines.OnError);
        }

        public Pipeline<Func<NancyContext, Response>> BeforeRequest { get; set; } = new Pipeline<Func<NancyContext, Response>>();
        public Pipeline<Action<NancyContext>> AfterRequest { get; set; } = new Pipeline<Action<NancyContext>>();
        public Pipeline<Func<NancyContext, Exception, object>> OnError { get; set; } = new Pipeline<Func<NancyContext, Exception, object>>();
    }
}

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, RegisterOptions> _registrations = new Dictionary<Type, RegisterOptions>();

        public RegisterOptions Register<T>(T instance) where T : class => _registrations[typeof(T)] = new RegisterOptions(() => instance);

        public RegisterOptions Register<TRegister, TImplementation>() where TImplementation : TRegister =>
            _registrations[typeof(TRegister)] = new RegisterOptions(() => Construct(typeof(TImplementation)));

        /// <summary>
        /// An abstract type or interface that was never registered resolves to null here, where
        /// TinyIoC throws a resolution exception.
        /// </summary>
        internal object Resolve(Type type) =>
            _registrations.TryGetValue(type, out var registration) ? registration.Create() : type.IsAbstract ? null : Construct(type);

        private object Construct(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(candidate => candidate.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(parameter => Resolve(parameter.ParameterType)).ToArray());
        }
    }

    public class RegisterOptions
    {
        internal RegisterOptions(Func<object> create)
        {
            Create = create;
        }

        internal Func<object> Create { get; private set; }

        public RegisterOptions AsSingleton()
        {
            var instance = new Lazy<object>(Create);
            Create = () => instance.Value;
            return this;
        }
    }
}
