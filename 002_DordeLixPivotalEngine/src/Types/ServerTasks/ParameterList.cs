using System;
using System.Collections;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	/// <summary>
	/// Class that can be used within .NET C# workflow workplace to pass dynamic parameters
	/// to server tasks created with the workflow wizard.
	/// </summary>
	public class ParameterList
		: IList
	{
		/// <summary>
		/// Holds the list items. It is never null after construction, because the
		/// ParameterListObject setter always assigns an array.
		/// </summary>
		private object[] m_parameterArray;

		/// <summary>
		/// Initializes an empty ParameterList instance.
		/// </summary>
		public ParameterList()
		{
			ParameterListObject = null;
		}

		/// <summary>
		/// Initializes a ParameterList instance using the given object.
		/// </summary>
		/// <param name="parameters">
		/// The instance will contain null if parameters is null; otherwise,
		/// the instance will contain an object array containing parameters or
		/// parameters if parameters is an object array.
		/// </param>
		public ParameterList(object parameters)
		{
			ParameterListObject = parameters;
		}

		/// <summary>
		/// Normalizes any value to an object array. Null gives an empty array, and a single value
		/// is wrapped, e.g. "x" becomes { "x" }.
		/// </summary>
		internal object ParameterListObject
		{
			// Returns the internal array itself, not a copy.
			get { return m_parameterArray; }
			set
			{
				if (value == null)
				{
					m_parameterArray = new object[0];
				}
				else
				{
					// This is an exact type test, so a typed array such as string[] is not treated
					// as object[]. It is wrapped as one element instead.
					if (value.GetType() != typeof(object[]))
					{
						m_parameterArray = new object[1]{ value };
					}
					else
					{
						// The caller's object[] is kept by reference. Writes through the indexer
						// reach it until Insert, RemoveAt or Clear replaces the field.
						m_parameterArray = (object[]) value;
					}
				}
			}
		}
		
		/// <summary>
		/// Adds an item to the ParameterList.
		/// </summary>
		/// <param name="value">The Object to add to the ParameterList.</param>
		/// <returns>
		/// The position into which the new element was inserted.
		/// </returns>
		public int Add(object value)
		{
			// Insert accepts index == Count, so the item lands at the end and the returned index
			// is the old count.
			int index = m_parameterArray.Length;
			Insert(index, value);
			return index;	
		}

		/// <summary>
		/// Removes all items from the ParameterList.
		/// </summary>
		public void Clear()
		{
			m_parameterArray = new object[0];
		}

		/// <summary>
		/// Determines whether the ParameterList contains a specific value.
		/// </summary>
		/// <param name="value">The Object to locate in the ParameterList.</param>
		/// <returns>
		/// true if the Object is found in the ParameterList;
		/// otherwise, false.
		/// </returns>
		public bool Contains(object value)
		{
			return (IndexOf(value) >= 0);
		}

		/// <summary>
		/// Determines the index of a specific item in the ParameterList.
		/// </summary>
		/// <param name="value">The Object to locate in the ParameterList.</param>
		/// <returns>
		/// The index of value if found in the list; otherwise, -1.
		/// </returns>
		public int IndexOf(object value)
		{
			return Array.IndexOf(m_parameterArray, value);
		}

		/// <summary>
		/// Inserts an item to the ParameterList at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which value should be inserted.</param>
		/// <param name="value">The Object to insert into the ParameterList.</param>
		public void Insert(int index, object value)
		{
			// Count itself is allowed, which means append. Anything beyond it throws.
			if ((index < 0) || (index > m_parameterArray.Length))
			{
				throw new ArgumentOutOfRangeException("index");
			}
			// Each insert allocates a new array one longer. Inserting x at 1 into { a, b, c }
			// gives { a, x, b, c }.
			object[] tArray = m_parameterArray;
			m_parameterArray = new object[tArray.Length + 1];
			for (int i = 0; i < index; ++i)
			{
				m_parameterArray[i] = tArray[i];
			}
			m_parameterArray[index] = value;
			// New slot i takes old slot i - 1, shifting everything from index upward by one.
			for (int i = index + 1; i < m_parameterArray.Length; ++i)
			{
				m_parameterArray[i] = tArray[i - 1];
			}
		}

		/// <summary>
		/// Gets a value indicating whether the ParameterList has a fixed size.
		/// </summary>
		/// <value>
		/// This instance of object ParameterList will always return false.
		/// </value>
		public bool IsFixedSize
		{
			get { return false; }
		}

		/// <summary>
		/// Gets a value indicating whether the ParameterList is 
		/// read-only.
		/// </summary>
		/// <value>
		/// This instance of object ParameterList will always return false.
		/// </value>
		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Removes the first occurrence of a specific object from the ParameterList.
		/// </summary>
		/// <param name="value">The Object to remove from the ParameterList.</param>
		public void Remove(object value)
		{
			// Uses Equals through Array.IndexOf and removes only the first match. A missing value
			// is ignored.
			int index = IndexOf(value);
			if (index >= 0)
			{
				RemoveAt(index);
			}
		}

		/// <summary>
		/// Removes the ParameterList item at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the object to remove.</param>
		public void RemoveAt(int index)
		{
			// Index must name an existing element, so an empty list always throws here.
			if ((index < 0) || (index >= m_parameterArray.Length))
			{
				throw new ArgumentOutOfRangeException("index");
			}
			object[] tArray = m_parameterArray;
			m_parameterArray = new object[tArray.Length - 1];
			for (int i = 0; i < index; ++i)
			{
				m_parameterArray[i] = tArray[i];
			}
			// Elements after index shift down one. Removing 1 from { a, b, c } gives { a, c }.
			for (int i = index + 1; i < tArray.Length; ++i)
			{
				m_parameterArray[i - 1] = tArray[i];
			}
		}

		/// <summary>
		/// Gets or sets the Object at the specified index.  
		/// </summary>
		/// <param name="index">The zero-based index of the item in the ParameterList to get or set.</param>
		/// <returns>
		/// The Object at the specified index.  
		/// </returns>
		public object this[int index]
		{
			// There is no own range check. An out-of-range index throws the array's
			// IndexOutOfRangeException.
			get { return m_parameterArray[index]; }
			set { m_parameterArray[index] = value; }
		}

		/// <summary>
		/// Copies the entire ParameterList to a compatible one-dimensional Array, 
		/// starting at the specified index of the target array.
		/// </summary>
		/// <param name="array">The one-dimensional Array that is the destination of the elements copied from ParameterList. The Array must have zero-based indexing.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		/// <exception cref="ArgumentNullException">array is a null reference (Nothing in Visual Basic).</exception>
		public void CopyTo(Array array, int index)
		{
			if (array == null)
			{
				throw new ArgumentNullException("array");
			}
			for (int i = 0; i < m_parameterArray.Length; ++i)
			{
				// Element i goes to position index + i of the target.
				array.SetValue(m_parameterArray[i], i + index);
			}
		}

		/// <summary>
		/// Gets the number of elements contained in the ICollection.
		/// </summary>
		/// <value>
		/// The number of elements in the ParameterList.
		/// </value>
		public int Count
		{
			get { return m_parameterArray.Length; }
		}

		/// <summary>
		/// Gets a value indicating whether access to the ParameterList is synchronized (thread-safe).
		/// </summary>
		/// <value>
		/// This instance of object ParameterList will always return false.
		/// </value>
		public bool IsSynchronized
		{
			get { return false; }
		}

		/// <summary>
		/// Gets an object that can be used to synchronize access to the ParameterList.
		/// </summary>
		/// <value>
		/// This instance of object ParameterList will always return the underlying array.
		/// </value>
		public object SyncRoot
		{
			// The field is replaced by Insert, RemoveAt, Clear and the setter, so the returned
			// object changes after those calls.
			get { return m_parameterArray; }
		}

		/// <summary>
		/// Returns an IEnumerator for the ParameterList.
		/// </summary>
		/// <returns>
		/// An IEnumerator for the entire ParameterList.
		/// </returns>
		public IEnumerator GetEnumerator()
		{
			// The field is re-read on every step, so changes made during enumeration are seen and
			// raise no exception.
			for (int i = 0; i < m_parameterArray.Length; ++i)
			{
				yield return m_parameterArray[i];
			}
		}
	}
}
