/*
 * Wraps one background thread that runs the subclass's ThreadProc. Start creates and starts a
 * thread only when none is held. Abort aborts it and drops the reference, so a later Start creates
 * a fresh thread.
 */
using System.Threading;

namespace Raldanor.Common
{
    public abstract class EThread
    {
        protected abstract void ThreadProc();

        private Thread _thread = null;

        public string Name { get { return _name; } }
        private string _name = string.Empty;

        public EThread()
        {
        }

        public EThread(string name)
        {
            _name = name ?? string.Empty;
        }

        public virtual void Start()
        {
            if (_thread == null)
            {
                _thread = new Thread(ThreadProc);
                // An empty name leaves the thread unnamed.
                if (_name != string.Empty)
                    _thread.Name = _name;
                _thread.Start();
            }
        }

        public virtual void Abort()
        {
            if (_thread != null)
            {
                _thread.Abort();
                _thread = null;
            }
        }
    }
}
