/*
 * Gives generic create, read, update and delete operations for one entity type by forwarding each
 * call to a LiteDB repository. The repository is pulled from the injected wrapper once, at
 * construction. Lookups by id run a query on the Id property.
 */
using SolveLor.Abstractions;
using SolveLor.Entities.Models;
using LiteDB;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Linq.Expressions;

namespace SolveLor.Service;

public class EntityService<T> : IEntityService<T> where T : BaseEntity
{
    private readonly ILiteRepository _repository;

    public EntityService(IRepository<ILiteRepository> repository)
    {
        // Every method below works on this single repository instance.
        _repository = repository.Repository;
    }

    public bool Delete(int id)
    {
        return _repository.Delete<T>(id);
    }

    public int DeleteMany(Expression<Func<T, bool>> expression)
    {
        return _repository.DeleteMany(expression);
    }

    public IEnumerable<T> FindAll()
    {
        return _repository.Query<T>().ToEnumerable();
    }

    public T FindOne(int id)
    {
        // Returns null when no entity has the given id.
        return _repository.Query<T>().Where(x => x.Id == id).FirstOrDefault();
    }

    public IEnumerable<T> FindMany(Expression<Func<T, bool>> expression)
    {
        return _repository.Query<T>().Where(expression).ToEnumerable();
    }

    public void Insert(T entity)
    {
        _repository.Insert(entity);
    }

    public bool Update(T entity)
    {
        return _repository.Update(entity);
    }

    public bool Upsert(T entity)
    {
        return _repository.Upsert(entity);
    }
}
