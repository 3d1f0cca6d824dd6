/*
 * Registers the data layer with dependency injection. AddRepository binds the repository wrapper
 * to LiteDbRepository, and AddDataService<T> binds the entity service for one type. Both must be
 * called, because the service needs the repository to resolve.
 */
using SolveLor.Abstractions;
using SolveLor.Entities.Models;
using SolveLor.LiteDb;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace SolveLor.Service.Extensions;

public static class DataService
{ 

    public static void AddDataService<T>(this IServiceCollection services) where T: BaseEntity 
    {
        if (services == null)
        {
            throw new ArgumentNullException(nameof(services));
        }
        // As a singleton, every entity service shares the one singleton repository.
        services.AddSingleton<IEntityService<T>, EntityService<T>>();
    }


    public static void AddRepository(this IServiceCollection services)
    {
        if (services == null)
        {
            throw new ArgumentNullException(nameof(services));
        }
        services.AddSingleton<IRepository<ILiteRepository>, LiteDbRepository>();

    }
}
