/*
 * Declares named page injectors that create fresh instances through New, and a factory that holds
 * injectors, lists URLs and creates one by name.
 */
using System.Collections.Generic;

namespace IxlaVo.AspNetCore.Interfaces
{
    public interface IManagedPageInjector
    {
        string Name { get; }
        IManagedPageInjector New();
    }

    public interface IManagedPageInjectorFactory 
    {
        IEnumerable<IManagedPageInjector> Injectors { get; set; }
        IEnumerable<string> Urls { get; }
        IManagedPageInjector Create(string name);
    }
}
