using System;
using System.Threading;

namespace MileZo
{
    public class ThreadTask
    {
        public static void AsyncRun(Action func)
        {
            // Background threads do not keep the process alive, so the work is dropped when the
            // application exits. Exceptions are not caught here.
            ThreadStart ts = new ThreadStart(func.Invoke);
            Thread thread=new Thread(ts);
            thread.IsBackground=true;
            thread.Start();
        }
    }
}
