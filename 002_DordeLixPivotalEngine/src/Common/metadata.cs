/*
 * Declares the metadata contracts. An IMetadataItem exposes a Name and an Id. An
 * IMetadataCollection finds items by either key, builds a subset from a set of Ids and reports its
 * MetadataType. IMetaSettingsProvider returns settings by item, Id or name, and two generic
 * interfaces map an item to a related collection or item. The delegates describe callbacks that
 * return a UserProfile or load a collection for a type and a profile.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types;

namespace DordeLix.Pivotal.Engine.Common
{
    internal delegate IMetadataCollection GetMetaCollectionDelegate(Type type, int loginType, UserProfile userProfile);
}

namespace DordeLix.Pivotal.Engine.Types {
    public delegate UserProfile GetUserProfile();

    public interface IMetaCollectionForMetaItem<TItem, TCollection> where TItem : IMetadataItem
    {
        TCollection GetMetaCollectionForItem(TItem item);
    }

    public interface IMetaItemForMetaItem<TItem, TRelatedItem> where TItem : IMetadataItem where TRelatedItem : IMetadataItem
    {
        TRelatedItem GetMetaItemForItem(TItem item);
    }

    public interface IMetaSettingsProvider<TSettings>
    {
        TSettings this[IMetadataItem metadataItem]
        {
            get;
        }
        TSettings this[Id id]
        {
            get;
        }
        TSettings this[string name]
        {
            get;
        }
    }

    public interface IMetadataCollection : IEnumerable
    {
        IMetadataItem GetMetadataItem(string name);
        IMetadataItem GetMetadataItem(Id id);
        IMetadataCollection BuildSubset(ICollection<Id> itemIds);
        Type MetadataType
        {
            get;
        }
        GetUserProfile GetUserProfileDelegate
        {
            // Set-only: a collection receives its profile callback through this setter, and the
            // interface gives no way to read it back.
            set;
        }
    }

    public interface IMetadataItem
    {
        string Name
        {
            get;
        }
        Id Id
        {
            get;
        }
    }

    internal delegate IMetadataCollection LoadMetaCollection(Type type, bool typeIsCollection, UserProfile userProfile);
}
