using System.Collections.Generic;
using System.Data;

namespace BrideRo
{
    public interface IDataObjectMapper<T> where T : new()
    {
        List<T> MapResultsToObject(IDataReader reader);
    }
}
