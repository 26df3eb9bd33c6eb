/*
 * Routes error and log messages to two static delegate hooks, OnError and OnLog, which the host
 * assigns; while a hook is null, messages sent to it are dropped.
 */
using System;

namespace GServer
{
    /// <summary>
    /// Wrapper to Server Error event. Developer can override it.
    /// </summary>
    public static class GError
    {
        public delegate void OnErrorEvent(string err);
        public static OnErrorEvent OnError;
        public static OnErrorEvent OnLog;

        public static void AddError(string err)
        {
            if (OnError != null) OnError(err);
        }

        public static void AddError(Exception ee)
        {
            string err="";
            err += "Error: " + ee.Source + "  " + ee.Message + Environment.NewLine;
            err += "Source: Type=" + ee.TargetSite.ReflectedType.Name + " Method=" + ee.TargetSite.Name + "() ";
            if (ee.StackTrace.IndexOf(Environment.NewLine) > -1)
            {
                string trace = ee.StackTrace.Substring(ee.StackTrace.IndexOf(Environment.NewLine));
                if (trace.LastIndexOf(":") > -1)
                    err += trace.Substring(trace.LastIndexOf(":"));
            }
            
            if (OnError != null)
                OnError(err);
        }

        public static void AddLog(string log)
        {
            if (OnLog != null) OnLog(log);
        }
    }

}
