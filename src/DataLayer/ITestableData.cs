/*
 * Data classes whose database can be swapped for a list of objects.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public interface ITestableData
    {
        void SetInMemoryDB(List<object> data);
    }
}
