/*
 * Keeps entities in an in-memory list and finds them by Id using Equals. Save replaces the stored
 * entity with the same Id or, for a new one, calls the SetNewId delegate before appending, so
 * SetNewId must be set before the first new entity is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UtilsExtensionsAndHelpers.Utils
{
    public abstract class BaseInMemoryRepository<TEntity, TId> : IRepository<TEntity, TId>
        where TEntity : IEntity<TId>
    {
        protected List<TEntity> _itemList = new List<TEntity>();

        public Func<TEntity> New { get; set; }

        public Action<TEntity> SetNewId { get; set; }

        public bool Exists(TId id)
        {
            return _itemList.Any(i => i.Id.Equals(id));
        }

        public TEntity Get(TId id)
        {
            return _itemList.FirstOrDefault(i => i.Id.Equals(id));
        }

        public TEntity Save(TEntity item)
        {
            if (item == null) throw new ArgumentNullException();
            if (Exists(item.Id))
            {
                var index = _itemList.FindIndex(i => i.Id.Equals(item.Id));
                _itemList[index] = item;
            }
            else
            {
                SetNewId(item);
                _itemList.Add(item);
            }
            return item;
        }

        public IEnumerable<TEntity> List()
        {
            return _itemList;
        }

        public void Delete(TEntity item)
        {
            if(item == null) throw new ArgumentNullException();
            _itemList.Remove(item);
        }

        public void Delete(TId id)
        {
            // An unknown id makes Get return default, so for reference-type entities this throws
            // ArgumentNullException.
            Delete(Get(id));
        }
    }
}
