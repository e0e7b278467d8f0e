/*
 * Keeps one prototype of every concrete BaseElement type found in the running assembly, and turns
 * an element name into a fresh element built from that prototype. The static constructor fills the
 * shared list once per process through reflection. Each Create overload finds the first prototype
 * whose Name matches and asks it for a new instance through New. It then gives the result this
 * factory's localizer, or returns null when no prototype has that name.
 */
using Microsoft.Extensions.Localization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IxlaVo.AspNetCore.Services.DContent.Elements;

namespace IxlaVo.AspNetCore.Services.DContent
{
    public class ElementsFactory
    {
        public ICategory CategoryManager { get; set; }
        /// <summary>
        /// Shared by all factory instances; the static constructor fills it and the rest of the
        /// class only reads it.
        /// </summary>
        private static List<BaseElement> _elements;
        private readonly IStringLocalizer _localizer;

#region Contructors
        public ElementsFactory(
            IStringLocalizer localizer
        )
        {
            _localizer = localizer;
        }

        static ElementsFactory()
        {
            _elements = new List<BaseElement>();
            var eltype = typeof(BaseElement);
            var assembly = Assembly.GetExecutingAssembly();

            var externalDataTypes = assembly.GetTypes().Where(x => eltype.IsAssignableFrom(x));
            foreach (var type in externalDataTypes)
            {
                // Only concrete classes can be instantiated; a null or non-BaseElement result from
                // CreateInstance is dropped.
                if ( type != null && type.IsInterface == false && type.IsAbstract == false )
                {
                    BaseElement el = assembly.CreateInstance(type.FullName) as BaseElement;
                    if (el != null)
                    {
                        _elements.Add(el);
                    }
                }
            }
        }
#endregion

        public BaseElement Create(string name, string value, IEnumerable<Arg> args)
        {
            // If two elements report the same Name, the prototype found first during the scan
            // wins.
            BaseElement el = _elements.FirstOrDefault(x => x.Name == name );
            if ( el != null )
            {
                BaseElement bel = el.New(value, args);
                bel.Localizer = _localizer;
                return bel;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as the overload above, but passes the arguments still serialized for the
        /// element to parse itself.
        /// </summary>
        public BaseElement Create(string name, string value, string serializedArgs)
        {
            BaseElement el = _elements.FirstOrDefault(x => x.Name == name );
            if ( el != null )
            {
                BaseElement bel = el.New(value, serializedArgs);
                bel.Localizer = _localizer;
                return bel;
            }
            return null;
        }

        /// <summary>
        /// Names are yielded lazily, in scan order, over the shared list.
        /// </summary>
        public IEnumerable<string> GetElements()
        {
            return _elements.Select(s => s.Name);
        }
    }
}
