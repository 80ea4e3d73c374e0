// Stands in for Microsoft's Composite UI Application Block: work items, their items and services, and build-up.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Microsoft.Practices.CompositeUI
{
    /// <summary>
    /// Unlike the Composite UI Application Block's work item, this stub keeps only its items, its
    /// services and its parent: it has no run status, events, commands, workspaces or smart parts.
    /// </summary>
    public class WorkItem : IDisposable
    {
        private readonly ManagedObjectCollection<object> _items;
        private readonly ServiceCollection _services;

        public WorkItem()
        {
            _items = new ManagedObjectCollection<object>(this);
            _services = new ServiceCollection(this);
        }

        public WorkItem Parent { get; private set; }
        public ManagedObjectCollection<object> Items => _items;
        public ServiceCollection Services => _services;
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Run does nothing in this stub, unlike the library's work item, which starts its run and
        /// raises its RunStarted event.
        /// </summary>
        public void Run() { }

        internal void Attach(WorkItem parent) => Parent = parent;

        // Fills the [ServiceDependency] properties of an object from this work item's services.
        public void BuildUp(object item)
        {
            // Only properties marked [ServiceDependency], public or not, are filled in this stub;
            // the library's builder also injects constructors and handles other attributes such as
            // [CreateNew].
            foreach (PropertyInfo p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var dep = (ServiceDependencyAttribute)Attribute.GetCustomAttribute(p, typeof(ServiceDependencyAttribute));
                if (dep == null || !p.CanWrite) continue;
                Type type = dep.Type ?? p.PropertyType;
                object service = Services.Get(type, dep.Required);
                if (service != null) p.SetValue(item, service, null);
            }
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            Dispose(true);
            IsDisposed = true;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
            foreach (object o in _items.ToList())
                if (o is IDisposable d && !ReferenceEquals(o, this)) d.Dispose();
            _items.Clear();
        }
    }

    // The named objects a work item holds; objects added are built up by the work item.
    public class ManagedObjectCollection<TItem>
    {
        private readonly WorkItem _owner;
        private readonly Dictionary<string, TItem> _items = new Dictionary<string, TItem>();

        internal ManagedObjectCollection(WorkItem owner) { _owner = owner; }

        public TTypeToBuild AddNew<TTypeToBuild>() where TTypeToBuild : TItem => AddNew<TTypeToBuild>(null);

        public TTypeToBuild AddNew<TTypeToBuild>(string id) where TTypeToBuild : TItem
        {
            return (TTypeToBuild)AddNew(typeof(TTypeToBuild), id);
        }

        public TItem AddNew(Type typeToBuild, string id)
        {
            object item = Activator.CreateInstance(typeToBuild, true);
            Add((TItem)item, id);
            return (TItem)item;
        }

        public void Add(TItem item, string id)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            id = id ?? Guid.NewGuid().ToString();
            if (_items.ContainsKey(id)) throw new ArgumentException("An item with the ID '" + id + "' already exists.", nameof(id));
            _items.Add(id, item);
            if (item is WorkItem child) child.Attach(_owner);
            _owner.BuildUp(item);
        }

        public TItem Get(string id) => id != null && _items.TryGetValue(id, out TItem item) ? item : default(TItem);

        public TTypeToGet Get<TTypeToGet>(string id) where TTypeToGet : TItem
        {
            return Get(id) is TTypeToGet found ? found : default(TTypeToGet);
        }

        public void Remove(TItem item)
        {
            foreach (var pair in new List<KeyValuePair<string, TItem>>(_items))
                if (Equals(pair.Value, item)) _items.Remove(pair.Key);
        }

        internal List<TItem> ToList() => new List<TItem>(_items.Values);
        internal void Clear() => _items.Clear();
    }

    // Services by the type they are registered as; a look-up not found here goes to the parent work item.
    public class ServiceCollection
    {
        private readonly WorkItem _owner;
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        internal ServiceCollection(WorkItem owner) { _owner = owner; }

        public void Add<TService>(TService serviceInstance) => Add(typeof(TService), serviceInstance);

        public void Add(Type serviceType, object serviceInstance)
        {
            if (serviceInstance == null) throw new ArgumentNullException(nameof(serviceInstance));
            if (_services.ContainsKey(serviceType)) throw new ArgumentException("A service of type " + serviceType + " is already registered.");
            _services.Add(serviceType, serviceInstance);
            _owner.BuildUp(serviceInstance);
        }

        public object AddNew(Type serviceType, Type registerAs)
        {
            object instance = Activator.CreateInstance(serviceType, true);
            Add(registerAs, instance);
            return instance;
        }

        public TService Get<TService>() => (TService)Get(typeof(TService), false);

        public TService Get<TService>(bool ensureExists) => (TService)Get(typeof(TService), ensureExists);

        public object Get(Type serviceType, bool ensureExists)
        {
            for (WorkItem w = _owner; w != null; w = w.Parent)
            {
                if (w.Services._services.TryGetValue(serviceType, out object service)) return service;
                // A work item serves as the WorkItem service of the objects it holds.
                if (serviceType.IsInstanceOfType(w)) return w;
            }
            if (ensureExists) throw new ServiceMissingException(serviceType);
            return null;
        }
    }

    public class ServiceMissingException : Exception
    {
        public ServiceMissingException(Type serviceType) : base("The service " + serviceType + " is not available.") { }
    }
}
