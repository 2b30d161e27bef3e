/*
 * Pulls serialized TCP packets off a per-customer private MSMQ queue and hands each to a Process
 * worker on the thread pool. It allows at most one packet per device at a time and at most
 * Settings1.Default.MaxThreads workers overall. Run loops on its own thread until RequestStop sets
 * ShutDownFlag. It receives each message inside MessageTx, so a packet that cannot be dispatched
 * yet is rolled back onto the queue rather than lost. Each Process gets this Handler as mHandler,
 * so numBusy, idList and both ManualResetEvents are reachable from the workers. CheckDB needs Conn
 * assigned first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Messaging;
using NorleRio;

namespace VelvaTor
{
    /// <summary>
    /// Holds a hand code with a latitude and longitude; gpsInfo keeps a list of them.
    /// </summary>
    public class GPSInfo
    {
        public int HandCode;
        public double Latitude;
        public double Longitude;

        public GPSInfo(int hc, double lat, double lon)
        {
            HandCode = hc;
            Latitude = lat;
            Longitude = lon;
        }
    }

    public class Handler
    {
        MessageQueue MyMessageQ;
        MessageQueueTransaction MessageTx;
        string mCust;
        public bool ShutDownFlag = false;
        /// <summary>
        /// Count of dispatched workers; Run increments it on each dispatch and compares it with
        /// MaxThreads, and nothing in this class decrements it.
        /// </summary>
        public int numBusy = 0;

        /// <summary>
        /// doneOneEvent is Reset before each dispatch decision and waited on when the thread limit
        /// is hit or the device is already busy. doneAllEvent is Reset on each dispatch and waited
        /// on without a timeout at shutdown. Neither is Set in this class.
        /// </summary>
        public ManualResetEvent doneOneEvent;
        public ManualResetEvent doneAllEvent;

        public bool EpokeSpecial;
        public bool SpreaderDirectionOn;
        public bool ImperialUnits;

        public SqlConn oraConn, dupConn, Conn;
        /// <summary>
        /// Device ids that have a packet dispatched; another packet for a listed DevId is rolled
        /// back to the queue.
        /// </summary>
        public TList<int> idList = new TList<int>();
        public TList<GPSInfo> gpsInfo = new TList<GPSInfo>(); 

        public Handler(string cust)
        {
            mCust = cust;
            try
            {
                MessageTx = new MessageQueueTransaction();
            }
            catch (Exception ex)
            {
                Global.AddException(ex, null, "Handler() Create");
            }
        }

        public void RequestStop()
        {
            ShutDownFlag = true;
        }

        /// <summary>
        /// Sets SpreaderDirectionOn, here and on CopySpreader, to whether spreader_activity has a
        /// degrees column; on failure it logs and leaves both unchanged.
        /// </summary>
        public void CheckDB()
        {
            try
            {
                Dictionary<String, String> dct;
                dct = Conn.TableLayout("spreader_activity");
                SpreaderDirectionOn = dct.ContainsKey("degrees");
                CopySpreader.SpreaderDirectionOn = SpreaderDirectionOn;
            }
            catch (Exception ex)
            {
                Global.messLog.Flush(String.Format("CheckDB Excp: {0}",ex.Message));
            }
        }

        public void Run()
        {
            doneOneEvent = new ManualResetEvent(false);
            doneAllEvent = new ManualResetEvent(false);
            numBusy = 0;
            try
            {
                Message m = null;
                // Bodies are decoded from XML into TCPPacketBuffer, so members marked XmlIgnore,
                // such as Client and the socket event args, are not carried in the message.
                IMessageFormatter Formatter = new XmlMessageFormatter(new Type[] { typeof(NorleRio.TCPPacketBuffer) });

                while (!ShutDownFlag)
                {
                    Thread.Sleep(1);  //give other processes a chance
                    m = null;

                    // The queue is opened here and closed at the end of every pass.
                    MyMessageQ = new MessageQueue(String.Format(".\\private$\\{0}", mCust));

                    MessageTx.Begin();
                    try
                    {
                        // Waits up to 5 seconds, which also bounds how long ShutDownFlag can go
                        // unseen while the queue is empty.
                        m = MyMessageQ.Receive(new TimeSpan(0, 0, 5), MessageTx);
                    }
                    catch (Exception ex)
                    {
                        MessageTx.Abort();
                        // A receive timeout is the normal empty-queue case and is not logged: MSMQ
                        // tells it by its error code, Mono's System.Messaging only by its text.
                        // Other errors pause for 10 seconds so a broken queue does not spin the
                        // loop.
                        MessageQueueException mqe = ex as MessageQueueException;
                        if (!(mqe != null && mqe.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout) && !ex.Message.StartsWith("Timeout"))
                        {
                            Global.AddException(ex, null, "MyMessageQ.Receive()");
                            Thread.Sleep(1000 * 10); //wait for 10 seconds on error
                        }
                    }

                    if (m != null)
                    {
                        Interlocked.Increment(ref Global.statLog.mesg_pop);

                        bool goodRun=true;

                        // Reset before numBusy is tested, so only a worker finishing after this
                        // point can release the wait below.
                        doneOneEvent.Reset();
                        if(numBusy >= Settings1.Default.MaxThreads)
                        {
                            while(numBusy >= Settings1.Default.MaxThreads)
                            {
                                Global.messLog.Flush(String.Format("Max Thread Loop waiting for event. Threads busy {0}",numBusy));
                                Thread.Sleep(1);
                                // Each wait is capped at MaxThreadWait; on a timeout the message
                                // is rolled back further down and read again on a later pass.
                                if (!doneOneEvent.WaitOne(Settings1.Default.MaxThreadWait))
                                {
                                    goodRun = false;
                                    Global.messLog.Flush("Error! Thread wait time expired!");
                                    break;
                                }
                            }
                        }

                        if (goodRun)
                        {
                            m.Formatter = Formatter;

                            TCPPacketBuffer buf = null;
                            try
                            {
                                buf = (TCPPacketBuffer)m.Body;
                            }
                            catch (Exception ex)
                            {
                                Global.messLog.Flush("Corrupt message! Excp: {0}", ex.Message);
                            }  
                           
                            // A body that fails to deserialize is committed, which removes it from
                            // the queue for good instead of retrying it.
                            if (buf == null)
                            {
                                MessageTx.Commit();
                                Global.messLog.Flush("WARNING! Message destroyed");
                                
                            }
                            else if (idList.IndexOf(buf.DevId) == -1)
                            {
                                idList.Add(buf.DevId);

                                doneAllEvent.Reset();

                                Interlocked.Increment(ref numBusy);
                                // Keeps the high-water mark of concurrent workers for the stats
                                // log.
                                if (numBusy > Global.statLog.thread_max_count)
                                {
                                    Interlocked.Exchange(ref Global.statLog.thread_max_count, numBusy);
                                }
                                Interlocked.Exchange(ref Global.statLog.thread_busy,numBusy);
                                Process proc = new Process();

                                proc.ConnectionString = Conn.ConnectionData;
                                proc.Mess = Conn.Mess;
                                proc.dConn = dupConn;
                                proc.mHandler = this;

                                // The work item is queued before the commit removes the message
                                // from the queue.
                                ThreadPool.QueueUserWorkItem(proc.ProcessPacket, buf);
                                MessageTx.Commit();
                            }
                            else
                            {
                                // The device already has a packet in flight, so this one goes back
                                // to the queue and each device's packets are handled one at a
                                // time. The wait keeps the loop from pulling it straight back
                                // while nothing has finished.
                                MessageTx.Abort();
                                if (!doneOneEvent.WaitOne(Settings1.Default.MaxThreadWait))
                                {
                                    Global.messLog.Flush("Error! Thread wait time exceeded!");
                                }
                            }
                        }
                        else
                        {
                            MessageTx.Abort();
                            Global.messLog.Flush("Warning! No empty threads available");
                        }
                    }
                    MyMessageQ.Close();
                }

                // Blocks with no timeout until doneAllEvent is Set, so OnStop's Join also waits
                // for outstanding workers.
                if (numBusy > 0)
                {
                    doneAllEvent.WaitOne();
                }

            }
            catch (Exception ex)
            {
                Global.messLog.Flush(String.Format("Run Excp: {0}", ex.Message));
            }            
        }

    }
}
