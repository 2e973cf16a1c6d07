using System;
using System.Collections.Generic;

namespace Norvitro.DataPlatform.Core.DB
{
    /// <summary>
    /// Table access for a class of type T with a key of type K.
    /// </summary>
    [Obsolete("Not used anymore")]
    public interface IRepository<T, K>
    {
        T Get(K key);
        IEnumerable<T> CustomSelect(string customQuery);
        int CustomExecute(string customQuery);
        IEnumerable<T> GetAll();
        int Delete(T objectToDelete);
        K Insert(T newObject);
        T InsertWithPK(T newObject);
        T InsertWithPKAndIdentity(T newObject);
        int Update(T updatedObject);
    }
}
