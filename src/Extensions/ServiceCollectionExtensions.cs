/*
 * Registers the MongoDB client and database, the generic repository under three interfaces, a unit
 * of work, a dynamic repository factory and the cache timestamp provider. Optional caching layers
 * go on top: AddRepositoryCaching wraps IRepository<> in CachedRepository<> through Decorate,
 * AddChangeStreamCaching runs CacheInvalidationListener as a hosted service, and AddHybridCaching
 * does both. Decorate only rewrites registrations that already exist when it runs, so
 * AddMongoDbRepositories must be called before AddRepositoryCaching or AddHybridCaching for the
 * cache to wrap anything.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using Draveza.AI.Data.Mongodb.Contracts;
using Draveza.AI.Data.Mongodb.Decorators;
using Draveza.AI.Data.Mongodb.Models;
using Draveza.AI.Data.Mongodb.Services;

namespace Draveza.AI.Data.Mongodb.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Service key under which Decorate keeps an open-generic original implementation
        /// </summary>
        public const string DecoratedServiceKey = "Draveza.AI.Data.Mongodb.Decorated";

        public static IServiceCollection AddMongoDbRepositories(
            this IServiceCollection services,
            string connectionString,
            string databaseName,
            Action<CacheTimestampOptions>? configureTimestamps = null)
        {
            // The container builds the client from the connection string on first request and
            // shares it for the application's lifetime.
            services.AddSingleton<IMongoClient, MongoClient>(provider => 
                new MongoClient(connectionString));

            // The database handle is also a singleton, taken from the registered client on first
            // request.
            services.AddSingleton<IMongoDatabase>(provider =>
            {
                var client = provider.GetRequiredService<IMongoClient>();
                return client.GetDatabase(databaseName);
            });

            // Add cache timestamp provider by default
            AddCacheTimestampProvider(services, configureTimestamps);

            // Each of the three registrations yields its own GenericRepository instance per scope,
            // so resolving IRepository<X> and IBulkRepository<X> in one scope gives two separate
            // objects. Only the IRepository registration is later wrapped by AddRepositoryCaching.
            services.AddScoped(typeof(IGenericRepository<>), typeof(GenericRepository<>));
            services.AddScoped(typeof(IRepository<>), typeof(GenericRepository<>));
            services.AddScoped(typeof(IBulkRepository<>), typeof(GenericRepository<>));
            
            services.AddScoped<IUnitOfWork, GenericUnitOfWork>();
            services.AddScoped<Factories.DynamicRepositoryFactory>();

            return services;
        }

        public static IServiceCollection AddMongoDbRepositories(
            this IServiceCollection services,
            IMongoClient mongoClient,
            string databaseName,
            Action<CacheTimestampOptions>? configureTimestamps = null)
        {
            // Registers the caller's client instance as it is; the rest of this overload mirrors
            // the connection-string overload.
            services.AddSingleton(mongoClient);
            // The database factory uses the captured client directly rather than resolving it from
            // the container.
            services.AddSingleton<IMongoDatabase>(provider => 
                mongoClient.GetDatabase(databaseName));

            // Add cache timestamp provider by default
            AddCacheTimestampProvider(services, configureTimestamps);

            services.AddScoped(typeof(IGenericRepository<>), typeof(GenericRepository<>));
            services.AddScoped(typeof(IRepository<>), typeof(GenericRepository<>));
            services.AddScoped(typeof(IBulkRepository<>), typeof(GenericRepository<>));
            
            services.AddScoped<IUnitOfWork, GenericUnitOfWork>();
            services.AddScoped<Factories.DynamicRepositoryFactory>();

            return services;
        }

        public static IServiceCollection AddCacheTimestampProvider(
            this IServiceCollection services,
            Action<CacheTimestampOptions>? configureOptions = null)
        {
            // When the caller gives an action, only that action runs here, and the four values
            // below are not applied.
            if (configureOptions != null)
            {
                services.Configure<CacheTimestampOptions>(configureOptions);
            }
            else
            {
                services.Configure<CacheTimestampOptions>(options =>
                {
                    options.EnableAutoTimestamps = true;
                    options.TimestampFieldName = "__cacheTimestamp";
                    options.UseTimestampedEntityFallback = true;
                    options.PreserveUserTimestamps = true;
                });
            }

            // Calling this method again adds another registration, and the container resolves the
            // last one added.
            services.AddScoped<ICacheTimestampProvider, CacheTimestampProvider>();
            return services;
        }

        public static IServiceCollection AddRepositoryCaching(
            this IServiceCollection services,
            TimeSpan? cacheExpiration = null)
        {
            services.AddMemoryCache();
            
            // Checks only whether the interface is registered, so a provider added earlier is kept
            // along with its options.
            if (!services.Any(s => s.ServiceType == typeof(ICacheTimestampProvider)))
            {
                services.AddCacheTimestampProvider(); // Add default if not configured
            }
            
            // Only IRepository<> is wrapped; IGenericRepository<> and IBulkRepository<> still
            // resolve to the undecorated GenericRepository.
            services.Decorate(typeof(IRepository<>), typeof(CachedRepository<>));
            
            if (cacheExpiration.HasValue)
            {
                // The expiration is registered as a bare TimeSpan? singleton, the type that
                // CachedRepository's constructor asks for, so it applies to every TimeSpan?
                // consumer in the container, not only this decorator.
                services.AddSingleton(typeof(TimeSpan?), _ => cacheExpiration.Value);
            }

            return services;
        }

        public static IServiceCollection AddChangeStreamCaching(
            this IServiceCollection services,
            Action<CacheInvalidationOptions>? configureOptions = null)
        {
            // AddMemoryCache registers with TryAdd, so calling it both here and in
            // AddRepositoryCaching leaves a single shared cache.
            services.AddMemoryCache();
            
            if (configureOptions != null)
            {
                services.Configure(configureOptions);
            }
            else
            {
                services.Configure<CacheInvalidationOptions>(options =>
                {
                    options.EnableChangeStreams = true;
                    options.MaxAwaitTime = TimeSpan.FromSeconds(30);
                });
            }

            // The listener is registered as a hosted service, so it runs with the host rather than
            // being resolved per request.
            services.AddHostedService<CacheInvalidationListener>();

            return services;
        }

        public static IServiceCollection AddHybridCaching(
            this IServiceCollection services,
            TimeSpan? cacheExpiration = null,
            Action<CacheInvalidationOptions>? configureChangeStreams = null,
            Action<CacheTimestampOptions>? configureTimestamps = null)
        {
            if (configureTimestamps != null)
            {
                // Options actions run in the order they were added, so this one runs after any
                // defaults already added by AddMongoDbRepositories and overrides them.
                services.Configure(configureTimestamps);
            }

            // Repository caching and the change-stream listener both use the one memory cache that
            // AddMemoryCache registers.
            services.AddRepositoryCaching(cacheExpiration);
            services.AddChangeStreamCaching(configureChangeStreams);
            
            return services;
        }

        public static IServiceCollection Decorate<TInterface, TDecorator>(
            this IServiceCollection services)
            where TInterface : class
            where TDecorator : class, TInterface
        {
            return services.Decorate(typeof(TInterface), typeof(TDecorator));
        }

        /// <summary>
        /// Replaces each registration of interfaceType with a factory that builds the original
        /// implementation and passes it to the decorator's constructor, keeping the original
        /// lifetime. The container takes no factory for an open generic, so there the original
        /// implementation stays under DecoratedServiceKey and the decorator becomes the
        /// implementation; its inner parameter takes the kept one through [FromKeyedServices].
        /// </summary>
        public static IServiceCollection Decorate(
            this IServiceCollection services,
            Type interfaceType,
            Type decoratorType)
        {
            // Matching registrations are copied into a list first because the loop removes from
            // and adds to the same collection.
            var descriptors = services.Where(s => s.ServiceType == interfaceType).ToList();
            
            foreach (var originalService in descriptors)
            {
                services.Remove(originalService);

                if (interfaceType.IsGenericTypeDefinition)
                {
                    // Both descriptors keep the original lifetime, so a scoped repository gets a
                    // scoped decorator.
                    services.Add(new ServiceDescriptor(interfaceType, DecoratedServiceKey, originalService.ImplementationType!, originalService.Lifetime));
                    services.Add(new ServiceDescriptor(interfaceType, decoratorType, originalService.Lifetime));
                    continue;
                }
                
                // Each resolution builds a new original instance that goes only to this decorator;
                // the decorator's other constructor arguments come from the provider.
                var instanceFactory = new Func<IServiceProvider, object>(provider =>
                {
                    var originalInstance = ActivatorUtilities.CreateInstance(provider, originalService.ImplementationType!);
                    return ActivatorUtilities.CreateInstance(provider, decoratorType, originalInstance);
                });

                services.Add(new ServiceDescriptor(interfaceType, instanceFactory, originalService.Lifetime));
            }
            
            return services;
        }
    }
}
