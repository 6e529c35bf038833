/*
 * Implements IDataContext over a LINQ to SQL context that is created in the constructor and
 * disposed with this object. Repository, inserts and deletes go through that context's tables and
 * stay queued until SubmitChanges writes them. BulkInsertAll instead bypasses the context: it
 * opens its own connection and streams rows with SqlBulkCopy, so those rows are written at once
 * and are not tracked by the context.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Reflection;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Collections.Generic;
using Chime.Settings;
using Chime.Utils;

namespace DataLayer.Data
{
    /// <summary>
    /// Wrapper for LINQ DataContext
    /// </summary>
    public class SqlDataContext : IDataContext
    {
        readonly QMLyncDataContext _context;

        public ChangeConflictCollection ChangeConflicts {
            get { return _context.ChangeConflicts; }
        }

        public SqlDataContext()
        {
            _context = DataExtensions.GetContext();
        }

        public IQueryable<T> Repository<T>() where T : class
        {
            return _context.GetTable<T>();
        }

        public void Insert<T>(T item) where T : class
        {
            _context.GetTable<T>().InsertOnSubmit(item);
        }

        public void InsertAll<T>(IQueryable<T> items) where T : class
        {
            _context.GetTable<T>().InsertAllOnSubmit(items);
        }

        public void Delete<T>(T item) where T : class
        {
            _context.GetTable<T>().DeleteOnSubmit(item);
        }


        public void SubmitChanges()
        {
            _context.SubmitChanges();
        }

        public void SubmitChanges(ConflictMode conflictMode)
        {
            _context.SubmitChanges(conflictMode);
        }
        
        public void BulkInsertAll<T>(IEnumerable<T> entities)
        {
            // Returns true only for properties that have no AssociationAttribute; both association
            // branches return false, so navigation properties never become columns.
            bool IsNotAssociation(PropertyInfo p)
            {
                var attribute = Attribute.GetCustomAttribute(p, typeof(AssociationAttribute)) as AssociationAttribute;
                if (attribute == null)
                    return true;
                if (attribute.IsForeignKey == false)
                    return false;
                return false;
            }

            //Make sure the entities collection is materialized to avoid multiple iterations
            entities = entities.ToArray();

            using (SqlConnection connection = new SqlConnection(ChimeSettings.DB.GetConnectionString().ToString()))
            {
            connection.Open();
            // Single throws unless T carries exactly one TableAttribute, and that attribute's Name
            // gives the destination table.
            var tableAttribute = (TableAttribute) typeof (T).GetCustomAttributes(typeof (TableAttribute), false).Single();
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection)
                                       {
                                           DestinationTableName = tableAttribute.Name
                                       })
            {

            // With no column mappings set, SqlBulkCopy matches columns by position, so the order
            // of these properties must line up with the table's columns.
            var properties = typeof (T).GetProperties().Where(IsNotAssociation).ToArray();
            var table = new DataTable();
            foreach (var property in properties)
            {
                var propertyType = property.PropertyType;
                // DataColumn does not accept Nullable types, so an int? property gets an int
                // column, and its null values are stored as DBNull.
                if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    // Nullables have to be handled as underlying types
                    propertyType = Nullable.GetUnderlyingType(propertyType);
                }
                table.Columns.Add(new DataColumn(property.Name, propertyType));
            }

            foreach (var entity in entities)
            {
                // Each row takes the property values in the same order as the columns, with null
                // turned into DBNull.Value.
                table.Rows.Add(properties.Select(property => ValueOrDBNull<T>(property.GetValue(entity, null))).ToArray());
            }

            bulkCopy.WriteToServer(table);
            }
            connection.Close();
            }
        }

        public void DeleteAll<T>(IQueryable<T> items) where T : class
        {
            _context.GetTable<T>().DeleteAllOnSubmit(items);
        }

        public void Dispose()
        {
            _context.Dispose();
        }

        /// <summary>
        /// DataTable rows need DBNull.Value for missing values; any non-null value is returned
        /// unchanged.
        /// </summary>
        internal static object ValueOrDBNull<T>(object o)
        {
            if (o == null)
                return DBNull.Value;
            return o;
        }
    }
}
