/*
 * Runs as a Windows service for one customer code taken from the command line. OnStart reads that
 * customer's row from the main database, opens its data connection, configures optional Oracle and
 * alternate-customer connections, and starts a Handler's Run loop on its own thread. OnStop asks
 * the handler to stop, waits for that thread, then closes the connections. A one-minute timer
 * saves the stats log, and two static SQL timing events log statements that run longer than
 * MaxSQLRunTime.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using NorleRio;

namespace VelvaTor
{
    public partial class SvcPickup : ServiceBase
    {
        string mCust;
        System.Timers.Timer mainTimer = new System.Timers.Timer();

        Thread m_Thread;
        Handler m_Handler;
        SqlConn cConn, dConn, oraConn;
        public SvcPickup()
        {
            InitializeComponent();

            // GetCommandLineArgs puts the executable path at index 0, so the customer code is
            // args[1]; the array passed to OnStart is not used for it.
            String[] args = Environment.GetCommandLineArgs();
            if (args.Length < 2)
            {
                mCust = "BAD1";  //invalid customer code
            }
            else
            {
                mCust = args[1];
            }
            // Both logs are static on Global, so the handler and its workers write to the same
            // files.
            Global.messLog = new MessLog(String.Format("log\\Pick{0}.log",mCust));
            Global.statLog = new MyStatLog(String.Format("{0}\\log\\Pick{1}.csv",MessLog.ApplicationPath(),mCust));

            // These handlers are attached to static events and run on whichever thread ran the
            // SQL, which is why the thread name is logged.
            SqlStmt.TimeOverEvent += new SqlStmt.TimeOverEventHandler(this.TimeOverEvent);
            NorleRio.Oracle.SqlStmt.TimeOverEvent += new NorleRio.Oracle.SqlStmt.TimeOverEventHandler(this.OracleTimeOverEvent);
        }

        public void TimeOverEvent(Object sender, double totSecs, String func, String cmd)
        {
            if (totSecs > Settings1.Default.MaxSQLRunTime)
            {
                Global.messLog.Flush(String.Format("***TIME OVER*** Thread: {0} Time: {1}s Process: {2} SQL: {3}",
                    Thread.CurrentThread.Name,totSecs,func,cmd));
            }
        }

        public void OracleTimeOverEvent(Object sender, double totSecs, String func, String cmd)
        {
            if (totSecs > Settings1.Default.MaxSQLRunTime)
            {
                Global.messLog.Flush(String.Format("***ORACALE TIME OVER*** Thread: {0} Time: {1}s Process: {2} SQL: {3}",
                    Thread.CurrentThread.Name, totSecs, func, cmd));
            }
        }

        protected override void OnStart(string[] args)
        {
          
            SqlConn mainConn = new SqlConn("MainConn");
            bool connected = false;

            try
            {
                mainConn.Mess = Global.messLog;
                if (mainConn.dbConnect())
                {
                    SqlStmt stmt = new SqlStmt(mainConn);
                    // Quotes in the code are doubled before it is put in the SQL literal; for
                    // example O'K becomes O''K.
                    if (stmt.DoSQL("SELECT * FROM customer WHERE cust_code = '" + mCust.Replace("'", "''") + "'"))
                    {
                        bool epokeSpecial = stmt.tfetch("epoke_special");
                        bool imperialUnits = stmt.tfetch("imperial_units");

                        CopySpreader.customerData = new CustomerSpecificParameters(stmt.tfetch("spread_gps_flag"),
                            stmt.ifetch("dorvetix_prewet_ndx"));

                        //open the database connection
                        cConn = new SqlConn("");
                        cConn.defTimeOut = 1200;
                        cConn.Mess = Global.messLog;
                        cConn.ConnectionData = stmt.fetch("connectionStrings");
                        // If this connection fails, no handler is started and nothing is logged,
                        // but the timer below still starts.
                        connected = cConn.dbConnect();
                        if (connected)
                        {
                            if (stmt.fetch("oracle_conn").Length > 0)
                            {
                                // The Oracle connection is only configured here, not opened.
                                oraConn = new SqlConn();
                                oraConn.Mess = Global.messLog;
                                oraConn.ConnectionData = stmt.fetch("oracle_conn");

                                Global.messLog.Flush("Oracle connection configured");
                            }

                            String altCust = stmt.fetch("alt_cust_code");
                            // An empty alt_cust_code skips the alternate connection, leaving dConn
                            // null for Handler.dupConn.
                            if (altCust.Length > 0 && stmt.DoSQL("SELECT * FROM customer WHERE cust_code ='" + altCust.Replace("'", "''") + "'"))
                            {
                                //open the database connection
                                dConn = new SqlConn("");
                                dConn.defTimeOut = 1200;
                                dConn.Mess = Global.messLog;
                                // This fetch follows the second DoSQL on the same stmt, so it
                                // reads the alternate customer's connection string, not the main
                                // one; dConn is not opened here.
                                dConn.ConnectionData = stmt.fetch("connectionStrings");

                                Global.messLog.Flush(String.Format("Alternate cust {0} connection configured",
                                   altCust));
                            }


                            m_Handler = new Handler(mCust);
                            m_Handler.Conn = cConn;
                            m_Handler.dupConn = dConn;
                            m_Handler.oraConn = oraConn;
                            m_Handler.EpokeSpecial = epokeSpecial;
                            m_Handler.ImperialUnits = imperialUnits;
                            // CheckDB runs after Conn is assigned and before Run starts, so the
                            // direction flag is set before any packet is handled.
                            m_Handler.CheckDB();

                            ThreadStart ts = new ThreadStart(m_Handler.Run);
                            m_Thread = new Thread(ts);
                            m_Thread.Start();
                            Global.messLog.Flush(String.Format("Started MQueue Listen Thread for {0}",mCust));
                        }
                    }
                    else
                    {
                        Global.messLog.Flush("Cannot find customer code in main database: " + mCust);
                    }
                    stmt.Close();
                }
                else
                {
                    Global.messLog.Flush("Error connecting to main database!");
                }
            }
            finally
            {
                // The main connection serves only the lookups above and is closed whatever the
                // outcome.
                if (mainConn != null) mainConn.Close();
            }

            // The timer starts even when startup failed, so stats are still saved every minute.
            mainTimer.Elapsed += new ElapsedEventHandler(mainTimer_Tick);
            mainTimer.Interval = 60000;//1 minute
            mainTimer.AutoReset = true;
            mainTimer.Enabled = true;

        }

        protected override void OnStop()
        {
            // The timer is stopped first. Join then waits for Run to end, which can take the
            // 5-second receive timeout plus any wait for busy workers, and the connections are
            // closed only after that.
            mainTimer.Enabled = false;
            if (m_Handler != null)
            {
                m_Handler.RequestStop();
                m_Thread.Join();
            }
            if (cConn != null)
                cConn.Close();
            if (dConn != null)
                dConn.Close();
            if (oraConn != null)
                oraConn.Close();
        }

        private void mainTimer_Tick(object sender, EventArgs e)
        {
            // Elapsed is raised on the thread pool, so the timer is paused during Save to keep a
            // slow save from overlapping the next tick; finally restarts it even if Save throws.
            mainTimer.Enabled = false;

            try
            {
                Global.statLog.Save();
            }
            finally
            {
                mainTimer.Enabled = true;
            }
        }

    }
}
