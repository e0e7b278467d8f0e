/*
 * Contract for a queryable store that reads and writes typed values by string key.
 */
using System.Linq;

namespace IxlaVo.AspNetCore.Services.KeyValue
{
    public interface IKeyValueRepo
    {
        IQueryable<KeyValue> GetAll();

        T GetValue<T>(string key);

        void AddOrUpdate<T>(string key, T value);

        void Remove(string key);
    }
}
