/*
 * Maps each FilterType name to one prototype of every concrete BaseRule in the running assembly,
 * and hands out fresh rules by that name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using IxlaVo.AspNetCore.Services.DContent.Rules;

namespace IxlaVo.AspNetCore.Services.DContent
{
    public class RulesFactory
    {
        /// <summary>
        /// Static, yet rebuilt by every constructor call, so all instances share the most recently
        /// built map.
        /// </summary>
        private static Dictionary<string, BaseRule> _rules;
        public RulesFactory()
        {
            _rules = new Dictionary<string, BaseRule>();
            var assembly = Assembly.GetExecutingAssembly();
            var ruleType = typeof(BaseRule);

            var rulesType = assembly.GetTypes()
                    .Where(x => ruleType.IsAssignableFrom(x) && !x.IsAbstract);
            foreach (var type in rulesType)
            {
                if ( type != null )
                {
                    BaseRule rl = assembly.CreateInstance(type.FullName) as BaseRule;
                    // Keyed by the enum name, such as IS_EQUAL_TO; Add throws if two rule classes
                    // report the same Type.
                    _rules.Add(rl.Type.ToString(), rl);
                }
            }
        }

        public IEnumerable<BaseRule> Rules {
            get {
                // Returns the prototypes themselves, gathered into a new list.
                return _rules.Select(s => s.Value).ToList();
            }
        }

        /// <summary>
        /// Returns a new rule from the matching prototype, or null for an unknown name; the lookup
        /// is case-sensitive.
        /// </summary>
        public BaseRule Create(string name)
        {
            if ( _rules.TryGetValue(name, out var el) )
            {
                return el.New();
            }
            return null;
        }
    }
}
