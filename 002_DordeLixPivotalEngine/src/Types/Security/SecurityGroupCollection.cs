/*
 * Wraps a set of security groups behind one read-only, enumerable API, backed either by a live
 * IRGroups COM collection or by groups read from a stream. The static Create overloads pick the
 * backing: an IRGroups goes to SystemHelper, and a StreamReaderHelper goes to ProxyHelper. Every
 * public and internal member forwards to the m_helper chosen at construction, so callers get the
 * same lookups by index, name or Id in either mode. In COM mode each returned item is a new
 * SecurityGroup wrapper made by SecurityGroup.Create. In stream mode the items are built once up
 * front.
 */
using System;
using System.Collections.Generic;

using Pivotal.Interop.Com;
using Pivotal.Private.Core;
using Pivotal.Private.Common;

using DordeLix.Pivotal.Engine;

namespace DordeLix.Pivotal.Engine.Types.Security
{
    public class SecurityGroupCollection : IEnumerable<SecurityGroup>
    {
        #region private members
        /// <summary>
        /// Both backings implement this contract, so the outer class never needs to know which mode
        /// it is in; a new lookup must be added here and in both helpers.
        /// </summary>
        private interface IHelper
        {
            IRGroups IRGroups { get; }
            int Count { get; }
            SecurityGroup this[int index] { get; }
            SecurityGroup this[string name] { get; }
            SecurityGroup this[Id id] { get; }
            IEnumerator<SecurityGroup> GetEnumerator();
		};
        #endregion private members

        #region private methods
		private SecurityGroupCollection()
		{
			//never called, here to prevent default constructors being created
		}

        /// <summary>
        /// Live mode: lookups and Count go to the COM object on each call rather than to a cached
        /// copy.
        /// </summary>
        private SecurityGroupCollection(IRGroups groups)
		{
            m_helper = new SystemHelper(groups);
        }

        /// <summary>
        /// Stream mode: the whole collection is read inside this constructor, so the reader must be
        /// positioned at the group count.
        /// </summary>
        private SecurityGroupCollection(StreamReaderHelper reader)
        {
            m_helper = new ProxyHelper(reader);
        }
        #endregion private methods
        
        #region internal methods
        class SystemHelper : IHelper
        {
			/// <summary>
            /// This class wraps an iRGroups system object. This object contains
            /// the groups collection.           
            /// </summary>
            private IRGroups m_groups;

            #region internal methods

            internal SystemHelper(IRGroups groups)
			{
				// There is no null check here; the static Create returns null before reaching this
				// point when groups is null.
				m_groups = groups;
			}
            #endregion internal methods
            
            #region public properties
            public IRGroups IRGroups { get { return m_groups; } }

            public int Count
			{
				get
				{
					try
					{     
                        return m_groups.Count;
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						// Every COM call in this helper passes COMException through
						// COMExceptionConverter, so callers see the converted exception instead of
						// the raw interop one.
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

            public SecurityGroup this[int index]
			{
				get
				{
					try
                    {
                        // The index goes straight to the COM collection, so its base and valid
                        // range are those of IRGroups.
                        return SecurityGroup.Create(m_groups[index]);
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}
            public SecurityGroup this[string name]
			{
				get
				{
					// A name that parses as an Id hex string is rejected before COM sees it, so
					// lookups by Id must use the Id indexer.
					if (Id.IsIdHexString(name))
					{
						throw new System.ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
					}
					try
                    {
                        return SecurityGroup.Create(m_groups[name]);
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

            public SecurityGroup this[Id id]
			{
				get
				{
					if (id == null)
					{
					    throw new ArgumentNullException("id");
					}
					try
					{
                        // The COM collection is keyed by the raw byte form of the Id.
                        return SecurityGroup.Create(m_groups[id.ToByteArray()]);
					}
					catch(System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
            }

            public IEnumerator<SecurityGroup> GetEnumerator()
            {
                try
                {
                    // The wrapper enumerator turns each IRGroup from the COM enumerator into a
                    // SecurityGroup with SecurityGroup.Create.
                    return new GenericWrapperEnumerator<SecurityGroup, IRGroup>(SecurityGroup.Create, m_groups.GetEnumerator());
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
            #endregion public properties
        }
        class ProxyHelper : IHelper
        {
			/// <summary>
			/// This class holds the groups collection read from a stream.
			/// </summary>
            private PivotalCollection<SecurityGroup> m_securityGroups;

			#region internal methods

            internal ProxyHelper(StreamReaderHelper reader)
			{
                // The stream holds a count followed by that many serialized groups; a count of
                // zero gives an empty collection.
                Int32 count = reader.ReadInt();
                m_securityGroups = new PivotalCollection<SecurityGroup>(count);
                for (Int32 i = 0; i < count; ++i)
                {
                    SecurityGroup sg = SecurityGroup.Create(reader);
                    // Each group is registered under both its name and its Id, so the string and
                    // Id indexers work without COM.
                    m_securityGroups.Add(sg, sg.Name, sg.Id);
                }
			}
			#endregion internal methods
            
            #region public properties
            /// <summary>
            /// No COM object exists in stream mode, so the internal IRGroups property yields null
            /// here.
            /// </summary>
            public IRGroups IRGroups { get { return null; } }

            public int Count
			{
				get
				{
                    return m_securityGroups.Count;
				}
			}

            public SecurityGroup this[int index]
			{
				get
				{
                    return m_securityGroups[index];
				}
			}
            public SecurityGroup this[string name]
			{
				get
				{
                    // This indexer has no hex-string check, so what a name lookup returns depends
                    // only on PivotalCollection.
                    return m_securityGroups[name];
				}
			}

            public SecurityGroup this[Id id]
			{
				get
				{
                    return m_securityGroups[id];
				}
            }

            public IEnumerator<SecurityGroup> GetEnumerator()
            {
                return m_securityGroups.GetEnumerator();
            }
            #endregion public properties
        }

        #endregion internal methods
		
		#region internal properties
		internal IRGroups IRGroups
		{
			get
			{
                return m_helper.IRGroups;
			}
		}

        internal static SecurityGroupCollection Create(IRGroups groups)
		{
            // A null source gives a null collection instead of an exception, so callers must check
            // the result.
            if (groups == null)
            {
                return null;
            }
            return new SecurityGroupCollection(groups);
        }

        internal static SecurityGroupCollection Create(StreamReaderHelper reader)
        {
            if (reader == null)
            {
                return null;
            }
            return new SecurityGroupCollection(reader);
        }

        #endregion internal properties
        
        #region public properties
		public int Count
		{
			get
			{
                return m_helper.Count;
			}
		}

		public SecurityGroup this[int index]
		{
			get
			{
                return m_helper[index];
			}
		}

		public SecurityGroup this[string name]
		{
			get
			{
                return m_helper[name];
			}
		}

		public SecurityGroup this[Id id]
		{
			get
			{
                return m_helper[id];
			}
		}
		#endregion public properties
        
        #region public methods

        /// Returns an enumerator that iterates through the collection.
        public IEnumerator<SecurityGroup> GetEnumerator()
		{
            return m_helper.GetEnumerator();
		}
    
	    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	    {
	        return m_helper.GetEnumerator();
	    }
		#endregion public methods

        #region private members
        IHelper m_helper;
        #endregion private members        
	}
}
