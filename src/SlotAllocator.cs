/*
 * Hands out numbered slots from a 64-bit mask in which a set bit marks a free slot; Acquire waits
 * until one is free and clears the lowest set bit, and Release sets it again.
 */
using System.Threading;

namespace DiffCore
{
    internal class SlotAllocator
    {
        private readonly object m_lock = new object();

        private readonly int m_maxSlots;
        private ulong m_free;
        private readonly ulong m_allFreeMask;

        public bool IsAllFree 
        { 
            get
            {
                lock (m_lock) 
                    return m_free == m_allFreeMask;
            }
        }

        public bool AnyFree
        { 
            get
            {
                lock (m_lock) 
                    return m_free != 0;
            }
        }

        public SlotAllocator(int maxSlots)
        {
            m_maxSlots = maxSlots;
            // 7 slots give mask 0x7F; 64 or more use every bit, since in C# 1ul << 64 equals 1.
            m_allFreeMask = maxSlots >= 64 ? ulong.MaxValue : (1ul << maxSlots) - 1;
            m_free = m_allFreeMask;   
        }

        public int Acquire()
        {
            int slot;

            while (true)
            {
                while (m_free == 0)
                    Thread.Sleep(0);

                lock (m_lock)
                {
                    // Rechecked under the lock because the wait above reads the mask without it.
                    // Example: free mask 0b0110 gives slot 1 and leaves 0b0100.
                    if (m_free > 0)
                    {
                        int lowestFreeSlot = 0;
                        ulong leastSignificant = m_free;
                        while ((leastSignificant & 1) == 0)
                        {
                            leastSignificant >>= 1;
                            lowestFreeSlot++;
                        }
                        m_free &= ~(1ul << lowestFreeSlot);
                        slot = lowestFreeSlot;

                        break;
                    }
                }
            }

            return slot;
        }

        public void Release(int slot)
        {
            ulong mask = 1ul << slot;
            lock (m_lock)
                m_free |= mask;
        }
    }
}
