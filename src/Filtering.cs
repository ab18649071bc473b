/*
 * Cluster filters that can be switched on and off. Each Filtering pairs a label and an Enabled
 * flag with a predicate. A FilteringSet gathers filters and forwards every filter's Reevaluated
 * event as its own, so a listener subscribes once for the whole set. A cluster counts as filtered
 * out when any enabled filter's predicate says so.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Common.Libs.MiscFunctions;

namespace ModelingViewer
{
    /// <summary>
    /// A filter over clusters: filterfunc returns true when a cluster is filtered out. Toggling
    /// Enabled re-evaluates it.
    /// </summary>
    public class Filtering
    {
        public string Label;
        public PropertyBool Enabled;
        protected Func<Cluster, bool> filterfunc;

        public event Action Reevaluated;

        public Filtering(string label, bool enabled)
        {
            Label = label;
            Enabled = new PropertyBool(label, enabled);
            Enabled.PropertyChanged += (c, e) => { FireReevalutadeHandler(); };
        }

        public bool IsFiltered(Cluster cluster)
        {
            // A disabled filter short-circuits here, so filterfunc is not called for it.
            return Enabled.Val && filterfunc(cluster);
        }

        public void FireReevalutadeHandler()
        {
            if (Reevaluated != null) Reevaluated();
        }
    }

    public class FilteringSet : IEnumerable<Filtering>
    {
        protected List<Filtering> filters = new List<Filtering>();

        public event Action Reevaluated;

        public void AddFilters(Filtering[] newfilters)
        {
            foreach (var filter in newfilters)
            {
                filters.Add(filter);
                // Adding the same filter twice lists it twice and forwards its event twice.
                filter.Reevaluated += () => { if (Reevaluated != null) Reevaluated(); };
            }
        }

        /// <summary>
        /// True when any enabled filter filters the cluster out.
        /// </summary>
        public bool IsFiltered(Cluster cluster)
        {
            return filters.Any(f => f.IsFiltered(cluster));
        }

        public IEnumerator<Filtering> GetEnumerator()
        {
            return filters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
