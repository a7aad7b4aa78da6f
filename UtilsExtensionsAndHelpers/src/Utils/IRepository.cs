/*
 * Repository contract over entities implementing IEntity<TId>, with settable New and SetNewId
 * delegates; TId is contravariant because it appears only as input.
 */
using System;
using System.Collections.Generic;

namespace UtilsExtensionsAndHelpers.Utils {

    public interface IRepository<TEntity, in TId>
        where TEntity : IEntity<TId> {
        Func<TEntity> New { get; set; }
        Action<TEntity> SetNewId { get; set; }
        bool Exists(TId id);
        TEntity Get(TId id);
        TEntity Save(TEntity item);
        IEnumerable<TEntity> List();
        void Delete(TEntity item);
        void Delete(TId id);
    }
}
