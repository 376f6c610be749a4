// Replacement for Lidgren.Core's ArrList<T>, written from DiffCore's calls; not the original library.
using System;

namespace Lidgren.Core
{
	/// <summary>
	/// Growing list of T; grows up to maxCapacity items
	/// </summary>
	public sealed class ArrList<T>
	{
		private T[] m_items;
		private int m_count;
		private readonly int m_maxCapacity;

		public int Count { get { return m_count; } }

		public ArrList(int initialCapacity, int maxCapacity)
		{
			m_items = new T[Math.Max(1, initialCapacity)];
			m_maxCapacity = maxCapacity;
		}

		public T this[int index]
		{
			get
			{
				if ((uint)index >= (uint)m_count)
					throw new IndexOutOfRangeException();
				return m_items[index];
			}
		}

		public void Add(T item)
		{
			if (m_count == m_items.Length)
			{
				if (m_count >= m_maxCapacity)
					CoreException.Throw("ArrList exceeded max capacity " + m_maxCapacity);
				Array.Resize(ref m_items, Math.Min(m_maxCapacity, m_items.Length * 2));
			}
			m_items[m_count++] = item;
		}

		/// <summary>
		/// Removes and returns the last item
		/// </summary>
		public T Pop()
		{
			if (m_count <= 0)
				CoreException.Throw("Pop from empty ArrList");
			m_count--;
			var item = m_items[m_count];
			m_items[m_count] = default(T);
			return item;
		}

		public void CopyTo(T[] target, int offset)
		{
			Array.Copy(m_items, 0, target, offset, m_count);
		}
	}
}
