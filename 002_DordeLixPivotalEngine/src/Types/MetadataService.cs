#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using CoreResource = Pivotal.Core.CoreResource;
using MetadataCollectionCache = Pivotal.Private.Common.MetadataCollectionCache;
using MetadataCollectionCacheKey = Pivotal.Private.Common.MetadataCollectionCacheKey;
#endregion

namespace DordeLix.Pivotal.Engine.Types
{
	/// <summary>
	/// 	This class provides the service layer for Metadata. The main responsibility
	/// 	is the recursive loading of the metadata service layer. The other main function is
	/// 	extracting the metadata service. Finally, the service provides the layer that abstracts
	/// 	the logical server from the physical server.
	/// </summary>
	internal class MetadataService
	{
		#region Private static members

		/// <summary>
		/// One service per system name, shared across the process. Every access takes a lock on this
		/// map.
		/// </summary>
		private static Dictionary<String, MetadataService> s_metaServiceMap = new Dictionary<String, MetadataService>();
		#endregion
		#region Static methods
		internal static bool TryGetMetadataService(String systemName, out MetadataService metaService)
		{
			lock (s_metaServiceMap)
			{
				return s_metaServiceMap.TryGetValue(systemName, out metaService);
			}
		}
		internal static MetadataService CreateMetadataService(String systemName, GetUserProfile getUserProfile)
		{
			// Replaces any service already registered under that name.
			lock (s_metaServiceMap)
			{
				return s_metaServiceMap[systemName] = new MetadataService(getUserProfile);
			}
		}
		internal static MetadataService GetMetadataService(String systemName)
		{
			lock (s_metaServiceMap)
			{
				return s_metaServiceMap[systemName];
			}
		}

		internal static void Remove(String systemNamePrefix)
		{
			lock (s_metaServiceMap)
			{
				// Keys are copied first because removing from a Dictionary while enumerating it
				// throws.
				foreach (String service in new List<String>(s_metaServiceMap.Keys))
				{
					// Prefix match ignoring case, so "Sales" also removes "SALES2".
					if (service.StartsWith(systemNamePrefix, StringComparison.OrdinalIgnoreCase))
					{
						s_metaServiceMap.Remove(service);
					}
				}
			}
		}
		#endregion

		#region Private member

		/// <summary>
		/// Keyed by collection type. m_metaTypeToMetaCollectionType maps item type to collection
		/// type, so lookups by item type go through both maps.
		/// </summary>
		Dictionary<System.Type, IMetadataCollection> m_metaCollections = new Dictionary<Type, IMetadataCollection>();
		MetadataCollectionCache m_filteredCollectionCache = new MetadataCollectionCache();
		Dictionary<System.Type, System.Type> m_metaTypeToMetaCollectionType = new Dictionary<Type, Type>();
		Dictionary<System.Type, MetadataCollectionBuilderBase> m_metaTypeToMetaBuilder = new Dictionary<Type, MetadataCollectionBuilderBase>();
		private GetUserProfile m_getUserProfile;
		#endregion
		private MetadataService()
		{
		}

		private MetadataService(GetUserProfile getUserProfile)
		{
			m_getUserProfile = getUserProfile;
		}
		#region Properties

		internal IDictionary<Type, Type> MetaTypeToMetaCollectionType
		{
			get { return m_metaTypeToMetaCollectionType; }
		}

		#endregion
		#region Methods

		/// <summary>
		/// This function just adds the metadata collection to the internal collection that
		/// is used by the service layer to manage metadata. Most derived classes will use this
		/// add function which assumes that the items are already initialized.
		/// </summary>
		/// <remarks>
		/// 	Need a better argument check here....
		/// </remarks>
		internal void AddMetadataCollection(IMetadataCollection metaCollection)
		{
			// Re-adding a collection of the same type replaces the earlier one. Every added
			// collection receives this service's user profile delegate.
			m_metaCollections[metaCollection.GetType()] = metaCollection;
			m_metaTypeToMetaCollectionType[metaCollection.MetadataType] = metaCollection.GetType();
			metaCollection.GetUserProfileDelegate = m_getUserProfile;
		}

		/// <summary>
		/// This function adds the collection just as the "AddMetadataCollection" function with
		/// one argument, but also adds a builder to the MetaCollection
		/// </summary>
		///<remarks>
		/// 	Need a better argument check here....
		/// </remarks>
		internal void AddMetadataCollection(IMetadataCollection metaCollection, MetadataCollectionBuilderBase collectionBuilder)
		{
			AddMetadataCollection(metaCollection);
			// A builder is needed for filtered lookups. A collection added without one makes the
			// filtered GetMetaCollection throw KeyNotFoundException.
			m_metaTypeToMetaBuilder[metaCollection.GetType()] = collectionBuilder;
		}

		/// <summary>
		/// For this type of collection, which can be subtyped from the derived class, can
		/// return just the collection or can load the bit map and return that.
		/// This function can be used for all types of collections, including collections
		/// which cannot be modified by the "MetadataClass"
		/// /// </summary>
		/// <param name="type">Type to retrieve</param>
		/// <param name="metaDelegate">The delegate that loads the Meta Collection</param>
		/// <returns>Dynamic Collection</returns>
		internal IMetadataCollection GetMetaCollection(Type type, LoadMetaCollection metaDelegate)
		{
			IMetadataCollection metaCollection;
			m_metaCollections.TryGetValue(type, out metaCollection);

			if (metaCollection == null)
			{
				if (metaDelegate == null)
				{
					throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaCollectionType, type.FullName));
				}
				// Loaded on first request and then stored, so the delegate runs once per type.
				metaCollection = metaDelegate(type, true, m_getUserProfile());
				AddMetadataCollection(metaCollection);
			}
			return metaCollection;
		}

		/// <summary>
		/// Returns the map type based on the, you guessed it, meta type
		/// </summary>
		/// <param name="metaType">Meta type to retrieve</param>
		/// <param name="metaDelegate">Meta type's delegate</param>
		/// <returns></returns>
		internal IMetadataCollection GetMetaCollectionByMetaType(Type metaType, LoadMetaCollection metaDelegate)
		{
			IMetadataCollection metaCollection;
			Type metaCollectionType;

			m_metaTypeToMetaCollectionType.TryGetValue(metaType, out metaCollectionType);

			if (metaCollectionType == null)
			{
				if (metaDelegate == null)
				{
					throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, metaType.FullName));
				}
				metaCollection = metaDelegate(metaType, false, m_getUserProfile());
				AddMetadataCollection(metaCollection);
				// The loaded collection must report a MetadataType equal to metaType, otherwise
				// this lookup throws KeyNotFoundException.
				metaCollectionType = m_metaTypeToMetaCollectionType[metaType];
			}
			try
			{
				// After the load above, the collection is already stored, so the delegate is not
				// called a second time.
				metaCollection = GetMetaCollection(metaCollectionType, metaDelegate);
			}
			catch (KeyNotFoundException)
			{
				throw new InvalidOperationException(String.Format(
																CultureInfo.InvariantCulture, CoreResource.UnknownMetaCollectionType, metaCollectionType));
			}
			return metaCollection;
		}

		/// <summary>
		/// This function returns the various metadata colleciton types that are
		/// filtered by the table properties "Login Type" and "Admin" and
		/// "Requires Visibility" for automatically loaded metadata.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="loginType"></param>
		/// <param name="groupIds"></param>
		/// <returns></returns>
		internal IMetadataCollection GetMetaCollection(Type type, int loginType, ICollection<Id> groupIds)
		{
			IMetadataCollection metaCollection;
			try
			{
				metaCollection = m_metaCollections[type];
			}
			catch (KeyNotFoundException)
			{
				throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaCollectionType, type.FullName));
			}

			// The key combines type name, login type and group ids, so each distinct combination
			// gets its own filtered subset, built once and reused.
			var cacheKey = new MetadataCollectionCacheKey(type.FullName, loginType, groupIds);
			IMetadataCollection metaCollectionClone;

			m_filteredCollectionCache.TryGetValue(cacheKey, out metaCollectionClone);
			// A filtered view is built from the collection as it stands then. Items added later do
			// not reach views already cached.
			if (metaCollectionClone == null)
			{
				metaCollectionClone = m_metaTypeToMetaBuilder[metaCollection.GetType()]
					.BuildFilteredCollection(metaCollection, loginType, groupIds);
				m_filteredCollectionCache[cacheKey] = metaCollectionClone;
			}

			return metaCollectionClone;
		}
		/// <summary>
		/// Used to retrieve Metadata service based on metadata type
		/// </summary>
		/// <param name="type"></param>
		/// <param name="loginType"></param>
		/// <param name="groupIds"></param>
		/// <returns></returns>
		internal IMetadataCollection GetMetaCollectionByMetaType(Type type, int loginType, ICollection<Id> groupIds)
		{
			Type metaCollectionType;
			try
			{
				metaCollectionType = m_metaTypeToMetaCollectionType[type];
			}
			catch (KeyNotFoundException)
			{
				throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, CoreResource.UnknownMetaItemType, type.FullName));
			}

			return GetMetaCollection(metaCollectionType, loginType, groupIds);
		}

		/// <summary>
		/// This is used as a convienance function as we have a need of getting an
		/// item but don't care what collection it is in. So we override this with
		/// a generic type parameter. Note the generic function (i.e. the "where" clause),
		/// but the more important part is the nice syntax which is useful in hte derived
		/// functions.
		/// </summary>
		/// <typeparam name="TCollection">The type of metadata basic metadata collection</typeparam>
		/// <returns>The metadata collection as TMetaDataCollection</returns>
		internal TCollection GetMetaCollection<TCollection>()
			where TCollection : System.Collections.IEnumerable
		{
			// Passing null forbids loading, so an unregistered type throws
			// InvalidOperationException.
			return (TCollection)(Object)GetMetaCollection(typeof(TCollection), null);
		}

		/// <summary>
		/// This is used as a convienance function as we have a need of getting an
		/// item but don't care what collection it is in. So we override this with
		/// a generic type parameter. The important part is the nice syntax which is useful in hte derived
		/// functions.
		/// </summary>
		/// <typeparam name="T">The type of metadata basic metadata collection</typeparam>
		/// <param name="id">ID of item. Id is used as this will always be unique</param>
		/// <returns>Name of matching item</returns>
		/// <remarks>
		/// This function currently assumes that 1) the id is unique (will be, but need to clean up initial definitions)
		/// and 2) that the derived MetadataItems use the items to extract name/id.
		/// </remarks>
		internal T GetMetaItem<T>(Id id)
		{
			// Throws if the item type is unknown or if the id is absent from the collection.
			return (T)(Object)GetMetaCollectionByMetaType(typeof(T), null).GetMetadataItem(id);
		}

		/// <summary>
		/// Returns the meta item by the name
		/// </summary>
		/// <typeparam name="T">Meta data item</typeparam>
		/// <param name="name">Name of meta item</param>
		/// <returns>ID of meta item</returns>
		internal T GetMetaItem<T>(String name)
		{
			return (T)(Object)GetMetaCollectionByMetaType(typeof(T), null).GetMetadataItem(name);
		}
		#endregion
	}
}
