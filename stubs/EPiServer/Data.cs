// Stand-in for EPiServer CMS (the host program, not served by any registry here): the Dynamic Data Store, in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Data
{
    [Serializable]
    public class Identity
    {
        public Guid ExternalId { get; set; }

        public static Identity NewIdentity()
        {
            return new Identity { ExternalId = Guid.NewGuid() };
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyRemapStore { get; set; }
    }
}

namespace EPiServer.Data.Entity
{
    public interface IReadOnly
    {
        object CreateWritableClone();
    }
}

namespace EPiServer.Data.Dynamic
{
    public interface IDynamicData
    {
        Identity Id { get; set; }
    }

    public class DynamicDataStoreFactory
    {
        private static readonly DynamicDataStoreFactory _instance = new DynamicDataStoreFactory();
        private readonly Dictionary<Type, DynamicDataStore> _stores = new Dictionary<Type, DynamicDataStore>();

        public static DynamicDataStoreFactory Instance { get { return _instance; } }

        public DynamicDataStore GetStore(Type storeType)
        {
            lock (_stores)
            {
                DynamicDataStore store;
                return _stores.TryGetValue(storeType, out store) ? store : null;
            }
        }

        public DynamicDataStore CreateStore(Type storeType)
        {
            lock (_stores)
            {
                return _stores[storeType] = new DynamicDataStore();
            }
        }
    }

    /// <summary>Keeps saved objects by their Identity; Save assigns a new Identity to an object without one.</summary>
    public class DynamicDataStore
    {
        /// <summary>
        /// Items are kept by reference, not serialized as in EPiServer's store, so Items returns
        /// the saved objects themselves and a change to one shows in the store without Save.
        /// </summary>
        private readonly List<IDynamicData> _items = new List<IDynamicData>();

        public IQueryable<T> Items<T>()
        {
            lock (_items)
            {
                return _items.OfType<T>().ToList().AsQueryable();
            }
        }

        public Identity Save(object value)
        {
            var item = (IDynamicData)value;
            lock (_items)
            {
                if (item.Id == null)
                    item.Id = Identity.NewIdentity();
                _items.RemoveAll(i => i.Id.ExternalId == item.Id.ExternalId);
                _items.Add(item);
            }
            return item.Id;
        }

        public void Delete(Identity id)
        {
            lock (_items)
            {
                _items.RemoveAll(i => id != null && i.Id.ExternalId == id.ExternalId);
            }
        }

        public void Refresh()
        {
        }
    }
}
