/*
 * Counts down from a starting number and releases waiters once every expected signal has arrived.
 * Each Signal call lowers the shared counter atomically, and the call that brings it to exactly
 * zero sets a manual-reset event.
 */
using System.Threading;

namespace Dalvonia
{
	public class GCountdownEvent
	{
        private long m_remain;
        private System.Threading.EventWaitHandle m_event; 
        
        public GCountdownEvent(long count)
		{
            
            m_remain = count;    
            m_event=  new ManualResetEvent(false);          
		}

        public void Signal()
        {
            // Only the decrement that reaches exactly zero sets the event, which then stays set.
            if(Interlocked.Decrement(ref m_remain) == 0) {
                m_event.Set();
             }
        }

        public EventWaitHandle GetHandle()
        {
            return m_event;
        }

        public bool Wait()
		{            
            return m_event.WaitOne();
		}

        public long GetRemainCount()
        {
            return m_remain;
        }
	}
}
