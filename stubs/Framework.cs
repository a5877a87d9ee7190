/*
 * Stand-in for the CMS host's start-up framework: module attributes and interfaces, the service
 * locator that Injected<T> reads, service registration attributes and a console logger. The host's
 * start-up itself is InitializationEngine: it registers the in-memory form store, every
 * [ServiceConfiguration] class of the add-on assembly, and runs each [InitializableModule].
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Data;
using EPiServer.Framework;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type dependency)
        {
        }
    }
}

namespace EPiServer.Framework.Initialization
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
    }

    public interface IConfigurableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }

    public class InitializationEngine
    {
        private readonly List<IInitializableModule> _modules = new();

        /// <summary>
        /// Builds the container's part of the host: the form store, then the add-on's
        /// [ServiceConfiguration] classes and each [InitializableModule]'s ConfigureContainer.
        /// </summary>
        public InitializationEngine(IServiceCollection services, Assembly addOnAssembly)
        {
            services.AddSingleton<FormStore>();
            services.AddSingleton<IFormRepository>(provider => provider.GetRequiredService<FormStore>());
            services.AddSingleton<IFormDataRepository>(provider => provider.GetRequiredService<FormStore>());
            foreach (var type in addOnAssembly.GetTypes())
            {
                foreach (var configuration in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                {
                    services.AddTransient(configuration.ServiceType, type);
                }

                if (type.IsDefined(typeof(InitializableModuleAttribute)))
                {
                    var module = Activator.CreateInstance(type);
                    (module as IConfigurableModule)?.ConfigureContainer(new ServiceConfigurationContext(services));
                    if (module is IInitializableModule initializable)
                    {
                        _modules.Add(initializable);
                    }
                }
            }
        }

        /// <summary>
        /// Runs each module's Initialize once the container is built.
        /// </summary>
        public void Initialize()
        {
            _modules.ForEach(module => module.Initialize(this));
        }
    }
}

namespace EPiServer.ServiceLocation
{
    /// <summary>
    /// The services of the request being served, set by the host for each request.
    /// </summary>
    public static class ServiceLocator
    {
        private static readonly AsyncLocal<IServiceProvider> _current = new();

        public static IServiceProvider Current
        {
            get => _current.Value;
            set => _current.Value = value;
        }
    }

    /// <summary>
    /// Resolves its service from the service locator each time Service is read, so a field of this
    /// type works without being assigned.
    /// </summary>
    public struct Injected<T>
    {
        public T Service => (T)ServiceLocator.Current.GetService(typeof(T));
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }
    }

    public class ServiceConfigurationContext
    {
        public ServiceConfigurationContext(IServiceCollection services)
        {
            Services = services;
        }

        public IServiceCollection Services { get; }
    }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Information(string message);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new ConsoleLogger(type);

        private sealed class ConsoleLogger(Type type) : ILogger
        {
            public void Information(string message) => Console.WriteLine($"info: {type.FullName}[0]{Environment.NewLine}      {message}");
        }
    }
}
