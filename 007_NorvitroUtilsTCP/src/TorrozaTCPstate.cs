/*
 * Per-slot state for TorrozaTCPServer: the connected TcpClient, a read buffer, the bytes received
 * since the last terminator, and a JsonServiceClient created once and kept across clients. Slots
 * are reused, so Clear is what returns a slot to the free state, by closing and dropping its
 * client.
 */
#region Usings

using System;
using System.Net.Sockets;
using System.Timers;
using System.Collections.Generic;

using ServiceStack.Logging;
using ServiceStack;
using System.Xml.Serialization;
#endregion

namespace Norvitro.Utils.TCP
    {
    /// <summary>
    /// Contains information about the tcp client.
    /// When the client connects we use this information
    /// to track the client and hold the bytes that it sends
    /// </summary>
    public class TorrozaTCPstate
        {

        #region Constructors
        public TorrozaTCPstate(string baseURI, int bufferSize = 8192)
            {
            // A size of 1 or less gives an 8192-byte buffer, while bufferIncoming's initial
            // capacity uses bufferSize as passed.
            if (bufferSize > 1)
                this.buffer = new byte[bufferSize];
            else
                this.buffer = new byte[8192];

            this.bufferIncoming = new List<byte>(bufferSize);
            this.jsonClient = new JsonServiceClient(baseURI);
            }
        #endregion


        #region Properties

        public TcpClient client { get; set; }
        public List<byte> bufferIncoming { get; set; }
        public string remoteIP { get; set; }
        public byte[] buffer { get; set; }
        public int myPosition{get;set;}

        public int emptyBufferReads { get; set; }
        #endregion
        public JsonServiceClient jsonClient { get; set; }

        public void Clear()
            {
            try
                {
                remoteIP = "";

                // clean out what we've got so far
                bufferIncoming.Clear();

                // zero out the buffer byte array
                Array.Clear(this.buffer, 0, this.buffer.Length);

                // The stream is closed only while connected, but the client is always closed and
                // set to null, which marks the slot free for the next accept; emptyBufferReads is
                // reset only in this branch.
                if (client != null)
                    {
                    if (client.Connected)
                        {
                        // close the client
                        client.GetStream().Close();
                        }
                    // a client whose peer already left is closed too
                    client.Close();
                    client = null;
                    // reset the empty buffer counter
                    emptyBufferReads = 0;
                    }
                }
            catch (Exception ex)
                {
                // Errors are logged, not thrown, so a step that fails leaves the steps after it
                // undone.
                LogManager.LogFactory.GetLogger("astucetcpstate").Error("Exception while Clearing the TCPState ", ex);
                }
            }



        }



    }
