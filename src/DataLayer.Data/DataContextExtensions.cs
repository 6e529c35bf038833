/*
 * Single-entity lookups over any IDataContext: a queue by ID and an expert by URI or by ID. Each
 * takes the first match from the repository and returns null when nothing matches.
 */
using System.Linq;
using System.Linq.Expressions;

namespace DataLayer.Data
{
    /// <summary>
    /// Model level accessors for DataContext instances
    /// </summary>
    public static class DataContextExtensions
    {

        public static Queue GetQueue(this IDataContext db, int queueId)
        {
            return db.Repository<Queue>().FirstOrDefault(q => q.QueueID == queueId);
        }

        public static Expert GetExpert(this IDataContext db, string uri)
        {
            return db.Repository<Expert>().FirstOrDefault(e => e.URI == uri);
        }
        public static Expert GetExpert(this IDataContext db, int expertId)
        {
            return db.Repository<Expert>().FirstOrDefault(e => e.ExpertID == expertId);
        }
    }
}
