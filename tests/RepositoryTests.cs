/*
 * Drives BaseInMemoryRepository through a subclass whose SetNewId hook numbers items from a
 * counter. It checks saves, replacement by id, lookups, deletion by entity and by id, and the
 * exceptions for an unknown id and a null item.
 */
using System;
using System.Linq;
using UtilsExtensionsAndHelpers.Utils;
using Xunit;

namespace UtilsExtensionsAndHelpers.Tests
{
    public class RepositoryTests
    {
        private class Item : IEntity<int>
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        private class ItemRepository : BaseInMemoryRepository<Item, int>
        {
            private int _lastId;

            public ItemRepository()
            {
                // ++_lastId starts ids at 1 and never reuses one: after 1 and 2 are deleted, the
                // next new item gets 3.
                SetNewId = item => item.Id = ++_lastId;
            }
        }

        [Fact]
        public void SavesGetsListsAndDeletes()
        {
            var repository = new ItemRepository();
            repository.Save(new Item { Name = "first" });
            var second = repository.Save(new Item { Name = "second" });
            Assert.Equal(new[] { 1, 2 }, repository.List().Select(i => i.Id));

            // Saving an item whose Id already exists replaces it, so the count stays 2.
            repository.Save(new Item { Id = 1, Name = "replaced" });
            Assert.Equal("replaced", repository.Get(1).Name);
            Assert.Equal(2, repository.List().Count());
            Assert.True(repository.Exists(2));
            Assert.True(repository.DoesntExists(3));
            Assert.Null(repository.Get(3));

            repository.Delete(second);
            Assert.True(repository.DoesntExists(2));
            IRepositoryExtensions.Delete(repository, 1);
            Assert.Empty(repository.List());
            Assert.Equal(3, repository.Save(new Item()).Id);
            repository.Delete(3);
            Assert.Empty(repository.List());
        }

        [Fact]
        public void DeletingAnUnknownIdOrNullThrows()
        {
            var repository = new ItemRepository();
            // Deleting an id that isn't stored throws rather than doing nothing.
            Assert.Throws<ArgumentNullException>(() => repository.Delete(7));
            Assert.Throws<ArgumentNullException>(() => repository.Save(null));
        }
    }
}
