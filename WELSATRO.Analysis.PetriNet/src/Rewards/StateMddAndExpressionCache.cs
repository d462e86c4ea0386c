/*
 * Holds a list of MDD and expression pairs for each configuration name. Reading an absent name
 * returns null instead of throwing. Each name can be set only once, and setting null or an
 * existing name throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class StateMddAndExpressionCache
    {
        private readonly Dictionary<string, List<MddAndExpressionPair>> cache = new Dictionary<string, List<MddAndExpressionPair>>();
        public List<MddAndExpressionPair> this[string configurationName]
        {
            get
            {
                if (!cache.ContainsKey(configurationName))
                {
                    return null;
                }
                return cache[configurationName];
            }
            set
            {
                if (value == null || cache.ContainsKey(configurationName))
                {
                    throw new InvalidOperationException();
                }
                cache[configurationName] = value;
            }
        }
    }
}
