/*
 * Generic create, update, delete and lookup over the master context, fetched from IDatabaseManager
 * on each call. Reflection on the property names IsActive, ModifiedDate, Code and Id drives soft
 * deletion, active filtering and code uniqueness, so types lacking them get hard deletes,
 * unfiltered lists and codes that always count as unique.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public class MasterModule : IMasterModule
{
    private readonly IDatabaseManager _databaseManager;

    public MasterModule(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// The save runs at once, and the same instance is returned carrying any store-generated key
    /// that EF Core sets during SaveChangesAsync.
    /// </summary>
    public async Task<T> CreateAsync<T>(T entity) where T : class
    {
        var context = _databaseManager.GetMasterContext();
        context.Set<T>().Add(entity);
        await context.SaveChangesAsync();
        return entity;
    }

    public async Task<T> UpdateAsync<T>(T entity) where T : class
    {
        var context = _databaseManager.GetMasterContext();
        context.Set<T>().Update(entity);
        await context.SaveChangesAsync();
        return entity;
    }

    public async Task DeleteAsync<T>(int id) where T : class
    {
        var context = _databaseManager.GetMasterContext();
        var entity = await context.Set<T>().FindAsync(id);
        // An id with no row returns without saving or raising an error.
        if (entity == null) return;

        var isActiveProp = typeof(T).GetProperty("IsActive");
        // A bool IsActive turns the delete into a soft delete: the row stays, IsActive becomes
        // false and ModifiedDate, if present, gets local time; otherwise the row is removed.
        if (isActiveProp != null && isActiveProp.PropertyType == typeof(bool))
        {
            isActiveProp.SetValue(entity, false);
            var modifiedProp = typeof(T).GetProperty("ModifiedDate");
            if (modifiedProp != null)
                modifiedProp.SetValue(entity, DateTime.Now);
            context.Set<T>().Update(entity);
        }
        else
        {
            context.Set<T>().Remove(entity);
        }

        await context.SaveChangesAsync();
    }

    public async Task<T?> GetByIdAsync<T>(int id) where T : class
    {
        var context = _databaseManager.GetMasterContext();
        return await context.Set<T>().FindAsync(id);
    }

    public async Task<List<T>> GetAllActiveAsync<T>() where T : class
    {
        var context = _databaseManager.GetMasterContext();
        IQueryable<T> query = context.Set<T>();

        // The filter is built as the expression e => e.IsActive == true so EF Core can put it into
        // the query instead of loading every row; without a bool IsActive all rows come back.
        var isActiveProp = typeof(T).GetProperty("IsActive");
        if (isActiveProp != null && isActiveProp.PropertyType == typeof(bool))
        {
            var param = System.Linq.Expressions.Expression.Parameter(typeof(T), "e");
            var prop = System.Linq.Expressions.Expression.Property(param, isActiveProp);
            var value = System.Linq.Expressions.Expression.Constant(true);
            var equal = System.Linq.Expressions.Expression.Equal(prop, value);
            var lambda = System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(equal, param);
            query = query.Where(lambda);
        }

        return await query.ToListAsync();
    }

    public async Task<bool> ValidateUniqueCode<T>(string code, int? excludeId = null) where T : class
    {
        // Blank codes count as unique, and so does any code for a type without a string Code.
        if (string.IsNullOrWhiteSpace(code)) return true;
        var context = _databaseManager.GetMasterContext();

        var codeProp = typeof(T).GetProperty("Code");
        if (codeProp == null || codeProp.PropertyType != typeof(string)) return true;

        var param = System.Linq.Expressions.Expression.Parameter(typeof(T), "e");

        var codeAccessExpr = System.Linq.Expressions.Expression.Property(param, codeProp);
        var codeValueExpr = System.Linq.Expressions.Expression.Constant(code, typeof(string));
        var codeEquals = System.Linq.Expressions.Expression.Equal(codeAccessExpr, codeValueExpr);

        System.Linq.Expressions.Expression combined = codeEquals;

        // excludeId leaves out the record being edited. Saving Id 5 with code A1 and excludeId 5
        // matches only other rows with A1, so keeping its own code passes. The exclusion is
        // dropped if T has no int Id.
        if (excludeId.HasValue)
        {
            var idProp = typeof(T).GetProperty("Id");
            if (idProp != null && idProp.PropertyType == typeof(int))
            {
                var idAccessExpr = System.Linq.Expressions.Expression.Property(param, idProp);
                var idValueExpr = System.Linq.Expressions.Expression.Constant(excludeId.Value);
                var idNotEquals = System.Linq.Expressions.Expression.NotEqual(idAccessExpr, idValueExpr);
                combined = System.Linq.Expressions.Expression.AndAlso(codeEquals, idNotEquals);
            }
        }

        var lambda = System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(combined, param);
        return !await context.Set<T>().AnyAsync(lambda);
    }
}
