namespace UtilsExtensionsAndHelpers.Utils
{
    public static class IRepositoryExtensions
    {
        /// <summary>
        /// Validate if doesn't exist
        /// </summary>
        public static bool DoesntExists<TEntity, TId>(this IRepository<TEntity, TId> repository, TId id)
            where TEntity : IEntity<TId> 
        {
            // Plain negation of Exists, so it costs one existence check.
            return !repository.Exists(id);
        }

        /// <summary>
        /// Delete entity using it's id
        /// </summary>
        public static void Delete<TEntity, TId>(this IRepository<TEntity, TId> repository, TId id)
            where TEntity : IEntity<TId> 
        {
            // Loads the entity first because this overload receives only the id; the loaded
            // instance is what gets passed to the repository's entity-based Delete.
            var i = repository.Get(id);
            repository.Delete(i);
        }
    }
}
