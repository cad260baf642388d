/*
 * Runs an action on a new background thread, which does not keep the process alive; nothing here
 * catches exceptions the action throws.
 */
using System;
using System.Threading;

namespace MileZo
{
    public class ThreadTask
    {
        public static void AsyncRun(Action func)
        {
            Thread thread=new Thread(func.Invoke);
            thread.IsBackground=true;
            thread.Start();
        }
    }
}
