/*
 * Holds per-search refinement rights and gathers them in an ordered collection.
 * RefinementPermission stores a search id, a name and two flags; RefinementPermissionsCollection
 * wraps a list that callers fill with Add and read back by index or by enumeration.
 */
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
    public class RefinementPermission
    {
        private Id RefinementSearchId;
        private string RefinementSearchName;
        private bool bIsVisible;       // right to refine
        private bool bIsScriptable;    // right to create script

        /// <summary>
        /// Values are fixed here, since no property has a setter; a changed permission needs a new
        /// instance.
        /// </summary>
        public RefinementPermission(Id searchId, string searchName, bool bVisible, bool bScriptable)
        {
            RefinementSearchId = searchId;
            RefinementSearchName = searchName;
            bIsVisible = bVisible;
            bIsScriptable = bScriptable;
        }

        public Id SearchId
        {
            get { return RefinementSearchId; }
        }

        public string SearchName
        {
            get { return RefinementSearchName; }
        }

        public bool Visible
        {
            get { return bIsVisible; }
        }

        public bool Scriptable
        {
            get { return bIsScriptable; }
        }
    }

    public class RefinementPermissionsCollection : IEnumerable<RefinementPermission>
    {
        private List<RefinementPermission> m_refinementPermissionsCollection;

        public RefinementPermissionsCollection()
        {
            m_refinementPermissionsCollection = new List<RefinementPermission>();
        }

        /// <summary>
        /// Appends without any checks, so duplicate and null entries are kept in insertion order.
        /// </summary>
        public void Add(RefinementPermission refPermission)
        {
            m_refinementPermissionsCollection.Add(refPermission);
        }

        public int Count { get { return m_refinementPermissionsCollection.Count; } }

        // indexer for this collection class
        public RefinementPermission this[int index]
        {
            // An index outside 0 to Count - 1 throws ArgumentOutOfRangeException from the list.
            get { return m_refinementPermissionsCollection[index]; }
        }

        // Implementation for the GetEnumerator method.
        public IEnumerator<RefinementPermission> GetEnumerator()
        {
            // Calling Add while this enumeration is in progress makes the list enumerator throw
            // InvalidOperationException on its next step.
            return m_refinementPermissionsCollection.GetEnumerator();
        }

        System.Collections.IEnumerator
        System.Collections.IEnumerable.GetEnumerator()
        {
            return m_refinementPermissionsCollection.GetEnumerator();
        }
    }

}
