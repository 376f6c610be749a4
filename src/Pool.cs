/*
 * Reuses objects per thread: Acquire pops one released on the same thread or creates a new one,
 * and Release pushes it back.
 */
using Lidgren.Core;
using System;
using System.Runtime.CompilerServices;

namespace DiffCore
{
	public sealed class Pool<T> where T : class, new()
	{
		public static Pool<T> Instance = new Pool<T>();

		/// <summary>
		/// Each thread gets its own list, so objects released on one thread are only handed out
		/// again on that thread.
		/// </summary>
		[ThreadStatic]
		static ArrList<T> m_perThreadPool;

		public T Acquire()
		{
			if (m_perThreadPool == null)
				m_perThreadPool = new ArrList<T>(4, 1000 * 1000);
			else if (m_perThreadPool.Count > 0)
				return m_perThreadPool.Pop();
			return new T();
		}

		public void Release(T list)
		{
			if (m_perThreadPool == null)
				m_perThreadPool = new ArrList<T>(4, 1000 * 1000);
			m_perThreadPool.Add(list);
		}
	}
}
