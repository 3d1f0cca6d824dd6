/*
 * Contract for storage operations on one BaseEntity type, with records keyed by integer id and
 * filtered by expressions.
 */
using SolveLor.Entities.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SolveLor.Service;

public interface IEntityService<T> where T : BaseEntity
{
    bool Delete(int id);

    /// <summary>
    /// Returns how many entities matched and were deleted.
    /// </summary>
    int DeleteMany(Expression<Func<T, bool>> expression);

    IEnumerable<T> FindAll();

    T FindOne(int id);

    IEnumerable<T> FindMany(Expression<Func<T, bool>> expression);

    void Insert(T entity);

    bool Update(T entity);

    bool Upsert(T entity);
}
