using System;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DataLayer.Data
{
    /// <summary>Builds keyword search predicates over the text columns of an entity.</summary>
    public static class SearchHelper
    {
        /// <summary>
        /// The parameter list picks the one-string overload, so other Contains overloads can't make
        /// the lookup ambiguous.
        /// </summary>
        private static readonly MethodInfo StringContains = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) });

        /// <summary>
        /// A predicate that is true for the entities in which every keyword (separated by white space)
        /// occurs in at least one of the mapped string columns.
        /// </summary>
        public static Expression<Func<T, bool>> MakeKeyWordPredicate<T>(string keywords)
        {
            var entity = Expression.Parameter(typeof(T), "e");
            var columns = typeof(T).GetProperties()
                .Where(p => p.PropertyType == typeof(string) && p.GetCustomAttributes(typeof(ColumnAttribute), true).Any())
                .ToList();

            Expression body = Expression.Constant(true);
            // A null splitter means any white space. Null or blank keywords leave the predicate
            // true for every row.
            var words = (keywords ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            foreach (var word in words)
            {
                // Seeded false, so with no searchable columns a keyword matches nothing.
                Expression anyColumn = Expression.Constant(false);
                foreach (var column in columns)
                {
                    var value = Expression.Property(entity, column);
                    // The null test keeps Contains from throwing when the predicate runs in
                    // memory.
                    var match = Expression.AndAlso(
                        Expression.NotEqual(value, Expression.Constant(null, typeof(string))),
                        Expression.Call(value, StringContains, Expression.Constant(word)));
                    anyColumn = Expression.OrElse(anyColumn, match);
                }

                body = Expression.AndAlso(body, anyColumn);
            }

            return Expression.Lambda<Func<T, bool>>(body, entity);
        }
    }
}
