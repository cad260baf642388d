/*
 * Extension methods that queue an action on a dispatcher without waiting, either on a given
 * object's dispatcher or, in the shorter overloads, on the window's own, optionally at a chosen
 * priority.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace MileZo
{
    public static class WindowExtension
    {
        public static void BeginInvoke(this Window window, DispatcherObject obj, Action action)
        {
            obj.Dispatcher.BeginInvoke(action);
        }
        public static void BeginInvoke(this Window window, DispatcherObject obj, Action action, DispatcherPriority priority)
        {
            obj.Dispatcher.BeginInvoke(action, priority);
        }
        public static void BeginInvoke(this Window window, Action action)
        {
            // Passes the window as both the receiver and the target object, forwarding to the
            // overload above.
            window.BeginInvoke(window, action);
        }
        public static void BeginInvoke(this Window window, Action action, DispatcherPriority priority)
        {
            window.BeginInvoke(window, action, priority);
        }
    }
}
