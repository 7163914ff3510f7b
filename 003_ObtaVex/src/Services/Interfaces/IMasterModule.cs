/*
 * Declares generic create, update, delete and lookup by int id for any class T, plus an
 * active-record list and a unique-code check that can exclude one id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObtaVex.Services.Interfaces;

public interface IMasterModule
{
    Task<T> CreateAsync<T>(T entity) where T : class;
    Task<T> UpdateAsync<T>(T entity) where T : class;
    Task DeleteAsync<T>(int id) where T : class;
    Task<T?> GetByIdAsync<T>(int id) where T : class;
    Task<List<T>> GetAllActiveAsync<T>() where T : class;
    Task<bool> ValidateUniqueCode<T>(string code, int? excludeId = null) where T : class;
}
