/*
 * Runs a fixed set of worker threads that take handlers round-robin from a shared
 * TorrozaTCPClientConnectionPool. Each worker takes the oldest handler, lets it do one
 * ProcessRead, and puts it back at the tail if it is still open. A handler is held by only one
 * worker at a time, so no client is read by two threads at once. Stop waits for every worker and
 * then closes whatever is still queued.
 */
#region Usings
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
#endregion

namespace Norvitro.Utils.TCP.SynchronizedTCPServer
    {
    public class TorrozaTCPClientProcessor
        {
        #region Variables
        private const int DEFAULT_NUM_THREADS = 10;

        private TorrozaTCPClientConnectionPool _clientPool;
        // Array of threads
        private Thread[] _taskThreads;

        private bool _continueProcess = false;

        #endregion

        #region Constructors & destructors

        public TorrozaTCPClientProcessor(TorrozaTCPClientConnectionPool clientPool, int nbThreads = DEFAULT_NUM_THREADS)
        {
            _clientPool = clientPool;
            _taskThreads = new Thread[nbThreads];
            
        }
        #endregion
        #region Public Methods

        public void Start()
        {
            _continueProcess = true;
            for (int i = 0; i < _taskThreads.Length; i++)
                {
                _taskThreads[i] = new Thread(new ThreadStart(Process));
                _taskThreads[i].Start();
                }
        }

        public void Process()
            {

            while (_continueProcess)
            {
                TorrozaTCPClientHandler currentClient = null;
                // dequeue a client handler from the pool and process it
                lock (_clientPool.SyncRoot)
                    {
                    if (_clientPool.Count > 0)
                        {
                        currentClient = _clientPool.DeQueue();
                        }
                    }
                if (currentClient != null)
                {
                    currentClient.ProcessRead();
                    
                    if (currentClient.ContinueProcess)
                    {
                        _clientPool.AddToQueue(currentClient);
                    }

                }
                

                // With an empty queue a worker keeps looping and yields its time slice on each
                // pass.
                Thread.Yield();// in case there is only one processor.
            }


        }

        public void Stop()
        {
            _continueProcess = false;
            for (int i = 0; i < _taskThreads.Length; i++)
            {
                if (_taskThreads[i] != null && _taskThreads[i].IsAlive)
                    _taskThreads[i].Join();
            }

            // After the joins every open handler is back in the queue, since a worker requeues
            // before it rechecks the flag, so this closes each remaining client.
            while (_clientPool.Count > 0)
            {
                TorrozaTCPClientHandler client = _clientPool.DeQueue();
                client.Close();
                Console.WriteLine("TorrozaTCPClientProcessor::Stop: Client connection closed.");
            }
        }
        #endregion

    }
}
