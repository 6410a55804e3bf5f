// Stand-in for nopCommerce 4.60's Nop.Data (library not available here): one JSON file holding a list per entity type.
// File: { "Order": [ { "Id": 1, ... } ], "OrderItem": [ ... ], ... }; read at start, written whole on each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Data
{
    public class NopDataStore
    {
        private static readonly JsonSerializer _json = JsonSerializer.Create(new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        });

        private readonly object _lock = new();
        private readonly string _file;
        private readonly JObject _root;
        private readonly Dictionary<string, int> _lastIds = new();

        public NopDataStore(string file)
        {
            _file = Path.GetFullPath(file);
            if (File.Exists(_file))
            {
                using var reader = new JsonTextReader(new StringReader(File.ReadAllText(_file))) { DateParseHandling = DateParseHandling.None };
                _root = JObject.Load(reader);
                return;
            }

            _root = new JObject();
            Insert(new Store { Name = "Your store name", Url = "http://localhost:5000/" });
            Insert(new Customer { Email = "admin@yourstore.com" });
            var pound = new MeasureWeight { Name = "lb(s)", SystemKeyword = "lb", Ratio = 1 };
            Insert(pound, new MeasureWeight { Name = "ounce(s)", SystemKeyword = "ounce", Ratio = 16 });
            Insert(new Setting { Name = "measuresettings.baseweightid", Value = pound.Id.ToString() });
            Insert(new LocaleStringResource { LanguageId = 1, ResourceName = "Admin.Plugins.Saved", ResourceValue = "The plugin has been saved." });
        }

        // copies: changes count only once passed to Update
        public List<T> List<T>() where T : BaseEntity
        {
            lock (_lock)
                return Items<T>().ToObject<List<T>>(_json);
        }

        public T GetById<T>(int id) where T : BaseEntity
        {
            lock (_lock)
                return Find<T>(id)?.ToObject<T>(_json);
        }

        public Task Insert<T>(params T[] entities) where T : BaseEntity
        {
            lock (_lock)
            {
                var items = Items<T>();
                var name = typeof(T).Name;
                foreach (var entity in entities)
                {
                    entity.Id = _lastIds[name] = Math.Max(_lastIds.GetValueOrDefault(name), items.Select(t => (int?)t["Id"] ?? 0).DefaultIfEmpty().Max()) + 1;
                    items.Add(JObject.FromObject(entity, _json));
                }
                return Save();
            }
        }

        public Task Update<T>(params T[] entities) where T : BaseEntity
        {
            lock (_lock)
            {
                foreach (var entity in entities)
                    (Find<T>(entity.Id) ?? throw new NopException($"{typeof(T).Name} {entity.Id} does not exist")).Replace(JObject.FromObject(entity, _json));
                return Save();
            }
        }

        public Task Delete<T>(IEnumerable<T> entities) where T : BaseEntity
        {
            lock (_lock)
            {
                foreach (var entity in entities.ToList())
                    Find<T>(entity.Id)?.Remove();
                return Save();
            }
        }

        private JArray Items<T>()
        {
            var name = typeof(T).Name;
            if (_root[name] is not JArray items)
                _root[name] = items = new JArray();
            return items;
        }

        private JToken Find<T>(int id) => Items<T>().FirstOrDefault(t => (int?)t["Id"] == id);

        private Task Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, _root.ToString(Formatting.Indented));
            return Task.CompletedTask;
        }
    }

    public interface IRepository<T> where T : BaseEntity
    {
        IQueryable<T> Table { get; }
        Task<T> GetByIdAsync(int? id);
        Task InsertAsync(T entity);
        Task UpdateAsync(T entity);
        Task DeleteAsync(T entity);
        Task DeleteAsync(IList<T> entities);
    }

    public class EntityRepository<T>(NopDataStore db) : IRepository<T> where T : BaseEntity
    {
        public IQueryable<T> Table => db.List<T>().AsQueryable();
        public Task<T> GetByIdAsync(int? id) => Task.FromResult(id is int i ? db.GetById<T>(i) : null);
        /// <summary>
        /// Insert, update and delete publish no entity events here, while nopCommerce's repository
        /// publishes inserted, updated and deleted entity events by default.
        /// </summary>
        public Task InsertAsync(T entity) => db.Insert(entity);
        public Task UpdateAsync(T entity) => db.Update(entity);
        /// <summary>
        /// Removes the record outright, even for Order, which nopCommerce's repository soft-deletes
        /// by setting Deleted.
        /// </summary>
        public Task DeleteAsync(T entity) => db.Delete(new[] { entity });
        public Task DeleteAsync(IList<T> entities) => db.Delete(entities);
    }

    public static class AsyncIQueryableExtensions
    {
        /// <summary>
        /// Runs synchronously over the in-memory list; nopCommerce's version runs the query against
        /// the database asynchronously.
        /// </summary>
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) => Task.FromResult(source.ToList());
    }
}
