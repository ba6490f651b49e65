using System.Collections.Generic;
using System.Linq;

namespace Shared.Base.Types
{
    /// <summary>
    /// Claim values by name, equal to another when both hold the same keys with equal values, so
    /// a refresh that changes nothing can be detected.
    /// </summary>
    public class ComparableDictionary : Dictionary<string, object>
    {
        public ComparableDictionary(IDictionary<string, object> values) : base(values)
        {
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ComparableDictionary other) || other.Count != Count)
            {
                return false;
            }

            return this.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
        }

        public override int GetHashCode()
        {
            return Keys.OrderBy(key => key).Aggregate(Count, (hash, key) => hash * 31 + key.GetHashCode());
        }
    }
}
