using System;
using System.Collections.Generic;
using System.Data;

namespace BrideRo
{
    public class DataObjectMapper<T> : IDataObjectMapper<T> where T : new()
    {
        /// <summary>
        /// Takes an IDataReader and maps it to List&lt;T&gt;.  This is intended to allow unit testing of functions 
        /// that use SqlDataReader without actually touching the database.
        /// </summary>
        /// <typeparam name="T">The object to map results to</typeparam>
        /// <param name="reader">A SqlDataReader or mocked results</param>
        /// <returns>List&lt;T&gt;</returns>
        public List<T> MapResultsToObject(IDataReader reader)
        {
            List<T> collection = new List<T>();
            while (reader.Read())
            {
                collection.Add(MapRow(reader));
            }
            return collection;
        }

        private T MapRow(IDataReader reader)
        {
            try
            {
                T obj = new T();
                var properties = typeof(T).GetProperties();
                foreach (var prop in properties)
                {
                    int infoOrdinal;
                    try
                    {
                        infoOrdinal = reader.GetOrdinal(prop.Name);
                    }
                    catch (IndexOutOfRangeException)
                    {
                        continue;   // the result set has no column for this property: it keeps its default
                    }

                    if (!reader.IsDBNull(infoOrdinal))
                    {
                        prop.SetValue(obj, reader[infoOrdinal], null);
                    }
                }
                return obj;
            }
            catch (IndexOutOfRangeException ex)
            {
                Console.WriteLine(ex);
                return default(T);
            }
        }
        
    }
}
