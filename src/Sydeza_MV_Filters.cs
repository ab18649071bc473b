/*
 * Defines cluster predicates for the Filtering base class. Each constructor passes label and
 * enabled to the base and stores its private filteringfunc in the inherited filterfunc, so the
 * base calls that method once per Cluster. The name tests compare cluster.name against a stored
 * string or list of prefixes. The vertex tests read the global ModelingHistory.history: the tag
 * tests gather vertex UIDs marked Selected in the cluster's viewables, and the highlighted tests
 * scan each snapshot's selected-vertex array. Each Un variant runs the same kind of scan but swaps
 * which result is true and which is false.
 */
using System;
using System.Linq;

namespace ModelingViewer
{
	#region FilteringName

	public class FilteringName : Filtering
	{
		#region Member Variables

		private string name;

		#endregion

		#region Constructor

		/// <summary>
		/// Exact, case-sensitive equality with cluster.name; a null stored name matches only a
		/// cluster whose name is also null.
		/// </summary>
		public FilteringName(string label, string name, bool enabled) : base(label, enabled)
		{
			filterfunc = filteringfunc;
			this.name = name;
		}

		#endregion

		private bool filteringfunc(Cluster cluster)
		{
			return cluster.name == name;
		}
	}

	#endregion

	#region FilteringNameStartsWith

	public class FilteringNameStartsWith : Filtering
	{
		#region Member Variables

		private string[] names;

		#endregion

		#region Constructor

		/// <summary>
		/// Wraps one prefix in a one-element array so both constructors share the same loop.
		/// </summary>
		public FilteringNameStartsWith(string label, string name, bool enabled) : this(label, new[] { name }, enabled) { }

		public FilteringNameStartsWith(string label, string[] names, bool enabled) : base(label, enabled)
		{
			filterfunc = filteringfunc;
			this.names = names;
		}

		#endregion

		/// <summary>
		/// Returns true at the first prefix that cluster.name starts with, so order only affects
		/// speed; for example {"Ext","Bev"} with name "Bevel" matches on the second. An empty array
		/// gives false. StartsWith(string) uses the current culture's comparison.
		/// </summary>
		private bool filteringfunc(Cluster cluster)
		{
			foreach (string name in names)
			{
				if (cluster.name.StartsWith(name))
					return true;
			}

			return false;
		}
	}

	#endregion

	#region UnFilteringNameStartsWith

	public class UnFilteringNameStartsWith : Filtering
	{
		#region Member Variables

		private string[] names;

		#endregion

		#region Constructor

		public UnFilteringNameStartsWith(string label, string name, bool enabled) : this(label, new[] { name }, enabled) { }

		public UnFilteringNameStartsWith(string label, string[] names, bool enabled) : base(label, enabled)
		{
			filterfunc = filteringfunc;
			this.names = names;
		}

		#endregion

		/// <summary>
		/// Mirror of the prefix test: false at the first matching prefix, true when none match,
		/// including when the array is empty.
		/// </summary>
		private bool filteringfunc(Cluster cluster)
		{
			foreach (string name in names)
			{
				if (cluster.name.StartsWith(name))
					return false;
			}

			return true;
		}
	}

	#endregion

	#region FilteringVertexTag

	public class FilteringVertexTag : Filtering
	{
		#region Member Variables

		private string tag;

		#endregion

		#region Constructor

		public FilteringVertexTag(string label, string tag, bool enabled) : base(label, enabled)
		{
			this.filterfunc = filteringfunc;
			this.tag = tag;
		}

		#endregion

		/// <summary>
		/// Works in two passes: first it marks every UID selected in any viewable, then it checks
		/// tags once per marked UID. It returns true at the first marked vertex whose tags contain
		/// the stored tag.
		/// </summary>
		private bool filteringfunc(Cluster cluster)
		{
			var mh = ModelingHistory.history;

			var viewables = mh.GetViewables(cluster, false, true, true, false);

			// Indexed by vertex UID, so every VertUIDs value must be below UniqueVertCount. A
			// vertex shared by several viewables is marked once, so its tags are read only once.
			var doesExist = new bool[mh.UniqueVertCount];
			foreach (var viewable in viewables)
			{
				for (var i = 0; i < viewable.nVerts; i++)
				{
					if (viewable.Selected[i])
						doesExist[viewable.VertUIDs[i]] = true;
				}
			}

			for (var i = 0; i < mh.UniqueVertCount; i++)
			{
				//NOTE each snapshot element (of type IndexedViewableAlpha) must be scanned and all selected verts must have tag checked!!!!
				if ((doesExist[i]) && (mh.GetVTags(i).Contains(tag)))
					return true;
			}

			return false;
		}
	}

	#endregion

	#region UnFilteringVertexTag

	public class UnFilteringVertexTag : Filtering
	{
		#region Member Variables

		private string tag;

		#endregion

		#region Constructor

		public UnFilteringVertexTag(string label, string tag, bool enabled) : base(label, enabled)
		{
			this.filterfunc = filteringfunc;
			this.tag = tag;
		}

		#endregion

		/// <summary>
		/// Same two-pass scan as the tag test above, with the results swapped: false as soon as a
		/// selected vertex carries the tag, and true when none does or nothing is selected.
		/// </summary>
		private bool filteringfunc(Cluster cluster)
		{
			var mh = ModelingHistory.history;

			var viewables = mh.GetViewables(cluster, false, true, true, false);

			var doesExist = new bool[mh.UniqueVertCount];
			foreach (var viewable in viewables)
			{
				for (var i = 0; i < viewable.nVerts; i++)
				{
					if (viewable.Selected[i])
						doesExist[viewable.VertUIDs[i]] = true;
				}
			}

			for (var i = 0; i < mh.UniqueVertCount; i++)
			{
				//NOTE each snapshot element (of type IndexedViewableAlpha) must be scanned and all selected verts must have tag checked!!!!
				if ((doesExist[i]) && (mh.GetVTags(i).Contains(tag)))
					return false;
			}

			return true;
		}
	}

	#endregion

	#region FilteringVertexHighlightedTag

	public class FilteringVertexHighlightedTag : Filtering
	{
		#region Constructor

		public FilteringVertexHighlightedTag(string label, bool enabled) : base(label, enabled)
		{
			this.filterfunc = filteringfunc;
		}

		#endregion

		/// <summary>
		/// Walks every snapshot index from cluster.start through cluster.end inclusive. The
		/// position i in each selected array is the vertex index passed to IsHighlighted. Returns
		/// at the first vertex that is both selected and highlighted.
		/// </summary>
		private bool filteringfunc(Cluster cluster)
		{
			var mh = ModelingHistory.history;

			for (int snapshot = cluster.start; snapshot <= cluster.end; snapshot++)
			{
				var selected = mh.GetSelectedVerts_Snapshot(snapshot);

				for (var i = 0; i < selected.Length; i++)
				{
					if (selected[i])
						if (mh.IsHighlighted(i))
							return true;
				}
			}

			return false;
		}
	}

	#endregion

	#region UnFilteringVertexHighlightedTag

	public class UnFilteringVertexHighlightedTag : Filtering
	{
		#region Constructor

		public UnFilteringVertexHighlightedTag(string label, bool enabled) : base(label, enabled)
		{
			this.filterfunc = filteringfunc;
		}

		#endregion

		/// <summary>
		/// Walks cluster.snapshots rather than the start..end range. It returns false at the first
		/// selected, highlighted vertex, and true otherwise, including when there are no snapshots.
		/// </summary>
		private bool filteringfunc(Cluster cluster)
		{
			var mh = ModelingHistory.history;

			foreach (var snapshot in cluster.snapshots)
			{
				var selected = mh.GetSelectedVerts_Snapshot(snapshot);

				for (var i = 0; i < selected.Length; i++)
				{
					if (selected[i])
						if (mh.IsHighlighted(i))
							return false;
				}
			}

			return true;
		}
	}

	#endregion
}
