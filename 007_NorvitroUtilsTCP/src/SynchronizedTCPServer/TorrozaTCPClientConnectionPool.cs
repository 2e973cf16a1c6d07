/*
 * Thread-safe FIFO of client handlers shared by the accept loop, which enqueues new handlers, and
 * the worker threads, which dequeue one, read from it and enqueue it again while it stays open.
 * Single calls are atomic through Queue.Synchronized, and SyncRoot lets callers make a Count check
 * and a DeQueue one step.
 */
#region Usings
using System;
using System.Linq;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
#endregion

namespace Norvitro.Utils.TCP.SynchronizedTCPServer
    {
    public class TorrozaTCPClientConnectionPool
        {
        #region Attributes
        // The queue of connected clients which have data to process
        private Queue _syncQueue = Queue.Synchronized(new Queue());

        #endregion

        #region Properties

        /// <summary>
        /// Retrieves the count of clients in queue.
        /// </summary>
        public int Count
            {
            get
                {
                return (this._syncQueue.Count);
                }
            } 
        public object SyncRoot
            {
            get
                {
                return this._syncQueue.SyncRoot;
                }
            }
        #endregion

        #region Methods
        public void AddToQueue(TorrozaTCPClientHandler client)
            {
            this._syncQueue.Enqueue(client);
            }

        /// <summary>
        /// Throws InvalidOperationException on an empty queue, so callers test Count under SyncRoot
        /// first.
        /// </summary>
        public TorrozaTCPClientHandler DeQueue()
            {
            return (TorrozaTCPClientHandler)this._syncQueue.Dequeue();
            }
        #endregion
        }
    }
