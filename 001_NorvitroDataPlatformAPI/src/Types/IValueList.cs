/*
 * Contract returning a sequence of value lists, each a list of string-pair tuples.
 */
using System;
using System.Collections.Generic;
using ServiceStack.Configuration;

namespace Norvitro.DataPlatform.API.Types
{
    public interface IValueList
    {
        IEnumerable<List<Tuple<string, string>>> GetValueList();
    }

}
