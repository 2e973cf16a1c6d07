/*
 * Extends IChangeTracking so callers can also list the changed property names and test one
 * property by name.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Norvitro.DataPlatform.API.Interfaces
{
    public interface IChangeTrackingExt:IChangeTracking 
    {                
        IEnumerable<string> ChangedProperties { get; }
        bool IsPropertyChanged(string property);        
    }
    
}
