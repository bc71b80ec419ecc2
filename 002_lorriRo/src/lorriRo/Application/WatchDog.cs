/*
 * Runs a background thread that polls registered monitor callbacks about every seven seconds and
 * logs the problems they report. RegisterThread adds an entry by name and RemoveThread drops one;
 * both change the static WatchList that the loop also walks. A monitor reports an issue by
 * returning a non-empty string, and a monitor that throws is removed from the list.
 */
using System.Threading;
using System;
using System.Collections.Generic;

namespace lorriRo.Application
{
    public class WatchDog
    {
        /// <summary>
        /// One monitored item. The loop updates IssueCount and LastIssue, and this class never
        /// resets them.
        /// </summary>
        public class Entry
        {
            public String Name;
            public Thread Thread;
            public Func<string> MonitorMethod;
            public int IssueCount;
            public String LastIssue;
        }

        public static List<Entry> WatchList = new List<Entry>();

        public static Thread _watchdogThread;

        public static void Start()
        {
            _watchdogThread = new Thread( watchLoop );
            // The thread is marked as a background thread so it does not keep the process alive at
            // exit. Calling Start again replaces _watchdogThread and starts a second loop.
            _watchdogThread.IsBackground = true;
            Utilities.SetCulture( _watchdogThread );
            _watchdogThread.Start();
        }

        public static void RegisterThread( String name, Thread thread, Func<string> monitorMethod )
        {
            Entry entry = new Entry() { Name = name, Thread = thread, MonitorMethod = monitorMethod };

            // Registering a name that already exists replaces the old entry: the old one is
            // removed and an error is logged, and the new entry goes to the end of the list.
            if( RemoveThread( name ) != null )
            {
                Log.ErrorLimited( "WatchDog.RegisterThread: {0} is already registered.", name );
            }

            WatchList.Add( entry );
        }

        public static Entry RemoveThread( String name )
        {
            try
            {
                // Scans from the end and removes only the last entry with the given name. A null
                // element stops the scan at once and returns null, so entries before it are not
                // checked.
                for( int i = WatchList.Count - 1; i >= 0; i-- )
                {
                    Entry e = WatchList[i];
                    if( e == null )
                    {
                        Log.ErrorLimited( StringLookup.Lookup( 226694 ), name, i );
                        return null;
                    }
                    if( e.Name == name )
                    {
                        Log.Info( "WatchDog.RemoveThread: removing {0}", name );
                        WatchList.RemoveAt( i );
                        return e;
                    }
                }
            }
            catch( Exception x )
            {
                // An exception is logged and leads to the same null result as "not found".
                Log.Warn( "WatchDog.RemoveThread: {0}", x );
            }
            return null;
        }

        static void watchLoop()
        {
            int secondsEllapsed = 0;
            const int SecondsWarmUp = 7;
            Log.Info( "WatchDog: Starting" );
            while( true )
            {
                try
                {
                    secondsEllapsed = 0;
                    // Each cycle waits seven one-second sleeps before checking the monitors. If
                    // radar is seen enabled during the wait, the method returns and the watchdog
                    // thread ends for good.
                    while( secondsEllapsed < SecondsWarmUp )
                    {
                        if( AppContext.MapEventRouter.IsRadarEnabled )
                        {
                            return;
                        }

                        Thread.Sleep( 1000 );
                        secondsEllapsed++;
                    }

                    // Walks the list backwards so that RemoveAt(i) in the catch does not skip the
                    // next entry.
                    for( int i = WatchList.Count - 1; i >= 0; i-- )
                    {
                        Entry entry = WatchList[i];
                        try
                        {
                            String retVal = entry.MonitorMethod();
                            if( !String.IsNullOrEmpty( retVal ) )
                            {
                                entry.IssueCount++;
                                entry.LastIssue = retVal;
                                // Limits logging: issues 1 to 5 are all logged, then only 10, 20
                                // and so on up to 100, and nothing after that. For example, count
                                // 7 is silent and count 30 is logged.
                                if( entry.IssueCount <= 5 || ( entry.IssueCount <= 100 && entry.IssueCount % 10 == 0 ) )
                                {
                                    Log.Warn( "WatchDog: Thread '{0}' returned '{2}' {1} times. Marked for clean termination at once limit is reached", entry.Name, entry.IssueCount, entry.LastIssue );
                                }
                            }
                        }
                        catch( Exception x )
                        {
                            Log.Error( "WatchDog: Thread {0} issue {1}... Issue:{2}:Exception:{3}", entry.Name, entry.IssueCount, entry.LastIssue, x );
                            // A monitor that throws is dropped and never polled again.
                            WatchList.RemoveAt( i );
                        }
                    }
                }
                catch( Exception x )
                {
                    // Errors outside the per-entry handling are logged, and the loop goes on to a
                    // new cycle.
                    Log.ErrorLimited( "WatchDog.watchLoop: {0}", x );
                }
            }
        }
    }
}
