/*
 * Keeps every entity in one list of objects so IDataContext callers can run without a database.
 * Repository filters that list by type on each call, inserts and deletes change the list at once,
 * and SubmitChanges persists nothing but raises Completed.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;

namespace DataLayer.Data
{
    public class InMemoryDataContext : IDataContext
    {
        private readonly IList<object> _inMemoryStore = new List<object>();
        // A store of objects which will be queried by the repository

        public InMemoryDataContext() { }

        /// <summary>
        /// The given list becomes the store itself, so later changes made through this context show
        /// up in the caller's list.
        /// </summary>
        public InMemoryDataContext(IList<object> objects)
        {
            _inMemoryStore = objects;
        }

        public void Dispose()
        {
        }

        public ChangeConflictCollection ChangeConflicts {
            // No conflicts are tracked, so this returns null rather than an empty collection.
            get { return null; }
        }

        public IQueryable<T> Repository<T>() where T : class
        {
            return _inMemoryStore.Where(o => o is T).Cast<T>().AsQueryable();
        }

        public void Insert<T>(T item) where T : class
        {
            _inMemoryStore.Add(item);
        }

        public void InsertAll<T>(IQueryable<T> items) where T : class
        {
            foreach (var i in items)
            {
                _inMemoryStore.Add(i);
            }
        }

        public void Delete<T>(T item) where T : class
        {
            _inMemoryStore.Remove(item);
        }

        public void DeleteAll<T>(IQueryable<T> items) where T : class
        {
            // The items are copied first because they may be a query over this same store, and
            // removing from a List while enumerating it throws.
            foreach (var i in items.ToList())
            {
                _inMemoryStore.Remove(i);
            }
        }

        public void SubmitChanges()
        {
            InvokeCompleted(EventArgs.Empty);
        }

        public void SubmitChanges(ConflictMode conflictMode)
        {
            InvokeCompleted(EventArgs.Empty);
        }
        
        public void BulkInsertAll<T>(IEnumerable<T> entities)
        {
            foreach (var e in entities)
            {
                _inMemoryStore.Add(e);
            }
        }

        public event EventHandler Completed;

        void InvokeCompleted(EventArgs e)
        {
            EventHandler handler = this.Completed;
            if (handler != null) 
                handler(this, e);
        }
    }
}
