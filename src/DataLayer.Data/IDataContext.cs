/*
 * Declares the data operations callers use in place of a concrete DataContext: typed queries per
 * entity type, pending inserts and deletes, a bulk insert path, and submitting with or without a
 * conflict mode.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;

namespace DataLayer.Data
{
    /// <summary>
    /// Data context abstraction implemented by SqlDataContext (database) and InMemoryDataContext (tests)
    /// </summary>
    public interface IDataContext : IDisposable
    {
        ChangeConflictCollection ChangeConflicts { get; }
        IQueryable<T> Repository<T>() where T : class;
        void Insert<T>(T item) where T : class;
        void InsertAll<T>(IQueryable<T> items) where T : class;
        void Delete<T>(T item) where T : class;
        void DeleteAll<T>(IQueryable<T> items) where T : class;
        void BulkInsertAll<T>(IEnumerable<T> entities);
        void SubmitChanges();
        void SubmitChanges(ConflictMode conflictMode);
    }
}
