/*
 * Listens for UDP broadcasts on a fixed port and acts on pipe-delimited "TScore" commands
 * addressed to this panel, judge and pass. StartListenerAsync takes the app's shared settings and
 * scores, then loops receiving datagrams and handing each to HandlePacketAsync until the token is
 * cancelled. HandlePacketAsync works only if it can take settings.ProcessingLock without waiting,
 * so a packet that arrives while the lock is held is dropped rather than queued. Depending on the
 * command it updates the database settings and joins, reloads the current entrant, applies test
 * tariffs or forwards a text message, and tells the rest of the app through
 * WeakReferenceMessenger.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;

namespace D_Judge
{
    internal class UDPListener
    {
        /// <summary>
        /// Used to load competition info, settings and the current entrant, and to record that this
        /// panel has joined.
        /// </summary>
        private readonly Data _data;
        private CancellationToken _ct;

        /// <summary>
        /// Port that the UdpClient binds to in StartListenerAsync, so senders must broadcast to it.
        /// </summary>
        private const int listenPort = 11001;
        /// <summary>
        /// Both settings and scores stay null until StartListenerAsync sets them, and
        /// HandlePacketAsync uses them on every packet.
        /// </summary>
        private Settings settings;
        private Scores scores;
        /// <summary>
        /// Last entrant version seen from a "Next" command. It is clamped to zero or above once
        /// set, so the starting -3 makes the first "Next" with version 0 reload the entrant, and a
        /// repeat with the same gymnast and version 0 is then ignored.
        /// </summary>
        private int VersionN = -3;

        public UDPListener(Data data)
        {
            _data = data;
        }

        /// <summary>
        /// Runs until ct is cancelled. The using declaration disposes the UdpClient when the loop
        /// exits, which frees the port.
        /// </summary>
        public async Task StartListenerAsync(CancellationToken ct)
        {
            _ct = ct;
            // The cast expects Application.Current to be this app's App type.
            settings = (Microsoft.Maui.Controls.Application.Current as App).settings;
            scores = (Microsoft.Maui.Controls.Application.Current as App).scores;
            using var udp = new UdpClient(listenPort);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // On cancellation this throws OperationCanceledException, which ends the loop
                    // through the first catch.
                    var result = await udp.ReceiveAsync(ct); // supports cancellation
                    await HandlePacketAsync(result.Buffer, result.RemoteEndPoint, udp, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Any other failure, from the socket or from handling the packet, is only
                    // logged, and the loop goes on to the next datagram.
                    Console.WriteLine($"=======================>Packet not handled: {ex.Message}");
                    // keep listening
                    continue;
                }
            }
        }

        /// <summary>
        /// Expected packet layout is TScore|command|panel|judge|version|field5|field6|pass|ip.
        /// Fields 5 and 6 mean different things for each command, and pass and ip are optional.
        /// </summary>
        private async Task HandlePacketAsync(byte[] bytes, IPEndPoint groupEP, UdpClient listener, CancellationToken ct )
        {
            string[] parts;
            string txt = "";
            string newDBServer = "";
            string newDBName = "";
            string MyIPAddr = "";
            int PanelNo = 0;
            int JudgeNo = 0;
            int Version = 0;

            // A zero timeout means the call returns false at once if the lock is taken, and the
            // packet is then skipped.
            if (await settings.ProcessingLock.WaitAsync(0, ct))
            {
                // The try sits inside the if, so Release in the finally runs only when the lock
                // was acquired.
                try
                {
                    Console.WriteLine($"====================>Received broadcast from {groupEP} :");

                    txt = Encoding.ASCII.GetString(bytes, 0, bytes.Length);
                    parts = txt.Split("|");
                    // At least six fields are needed, so the command and field 5 always exist.
                    if (parts.Length > 5)
                    {
                        if (parts[0] == "TScore")
                        {
                            // SafeStringToInt falls back to 0, so an unparsable panel, judge or
                            // version counts as 0.
                            PanelNo = Utils.SafeStringToInt(parts[2], 0);
                            JudgeNo = Utils.SafeStringToInt(parts[3], 0);
                            Version = Utils.SafeStringToInt(parts[4], 0);
                            int PassNo = 0;
                            // Pass number is optional, and a packet without it gets 0, which
                            // matches any pass.
                            if (parts.Length > 7)
                            {
                                PassNo = Utils.SafeStringToInt(parts[7], 0);
                            }
                            // A panel of zero or below is a broadcast to all panels. Panel "0" is
                            // accepted by every listener, while "2" is accepted only where
                            // settings.Panel is 2.
                            if (PanelNo == settings.Panel || PanelNo < 1)
                            {
                                if (JudgeNo == settings.JudgeNumber || JudgeNo < 1)
                                {
                                    // The pass filter is also skipped when this device has no pass
                                    // set (PassNumber below 1).
                                    if (PassNo == settings.PassNumber || PassNo < 1 || settings.PassNumber < 1)
                                    {
                                        switch (parts[1])
                                        {
                                            case "Join":
                                            case "Next":
                                                {
                                                    // Join takes the database server and name from
                                                    // fields 5 and 6. It does anything only when field 8
                                                    // supplies this device's IP address.
                                                    if (parts[1] == "Join")
                                                    {
                                                        newDBServer = parts[5];
                                                        newDBName = parts[6];
                                                        if (parts.Length > 8)
                                                            MyIPAddr = parts[8];
                                                        else
                                                            MyIPAddr = "";
                                                        //update my IP address
                                                        if (MyIPAddr != "")
                                                        {
                                                            // Settings are rewritten and data reloaded only if
                                                            // something changed or the device was never
                                                            // initialised.
                                                            if (settings.DBServer != newDBServer ||
                                                                settings.DBName != newDBName ||
                                                                settings.MyIPAddr != MyIPAddr ||
                                                                !settings.Initialised)
                                                            {
                                                                Console.WriteLine($"=======================>Setting database and server");
                                                                settings.Initialised = true;
                                                                settings.MyIPAddr = MyIPAddr;
                                                                settings.DBServer = newDBServer;
                                                                settings.DBName = newDBName;
                                                                // Settings are saved before the competition data is
                                                                // loaded from the new server and database.
                                                                settings.SaveSettings();
                                                                // Competition settings are fetched and scores reset
                                                                // only when the competition info loads.
                                                                if (await _data.GetCompInfoAsync(ct))
                                                                {
                                                                    await _data.GetCompSettingsAsync(ct);
                                                                    _data.ResetScores();
                                                                }

                                                                // Records the join, then tells listeners to refresh
                                                                // settings and sends JoinMessage, which callers use
                                                                // to stop their sender.
                                                                await _data.SetPanelJoinedAsync(MyIPAddr, ct);
                                                                WeakReferenceMessenger.Default.Send<UpdateSettingsMessage>(new(listener));

                                                                //tell the caller about the join - caller to stop sender
                                                                WeakReferenceMessenger.Default.Send<JoinMessage>(new (listener));
                                                            }
                                                            else
                                                            {
                                                                Console.WriteLine($"=======================>Already joined with these settings, tell TScore but don't alert user");
                                                                // Even with unchanged settings the join is recorded
                                                                // again, but no messages are sent to the UI.
                                                                await _data.SetPanelJoinedAsync(settings.MyIPAddr, ct);
                                                            }
                                                        }

                                                        break;
                                                    }

                                                    // Next reloads when field 5 names a different
                                                    // gymnast than the one held in scores, or when the
                                                    // version differs from the last one seen.
                                                    if (Utils.SafeStringToInt(parts[5], 0) != scores.GymnastID || Version != VersionN)
                                                    {
                                                        VersionN = (Version < 0 ? 0 : Version);
                                                        Console.WriteLine($"=======================>Getting next entrant\n");
                                                        await _data.GetCurrentEntrantAsync(ct);

                                                        WeakReferenceMessenger.Default.Send<ReloadMessage>(new(listener));
                                                    }

                                                    break;
                                                }
                                            case "Test":
                                                {
                                                    // Test carries a gymnast ID in field 5 and
                                                    // comma-separated tariffs in field 6, which are
                                                    // applied only to the gymnast already loaded.
                                                    int tGymID = Utils.SafeStringToInt(parts[5], 0);
                                                    txt = parts[6];
                                                    if (tGymID == scores.GymnastID)
                                                    {
                                                        Console.WriteLine($"=======================>Submitting test score\n");
                                                        string[] Tariffs = txt.Split(",");
                                                        // Indexes run from 0 to MaxIndex inclusive. With
                                                        // "5,7" and MaxIndex 3, Tariffs[0]=5 and [1]=7 while
                                                        // [2] and [3] keep their values, and an entry that
                                                        // can't be parsed becomes -1.
                                                        for (int i = 0; i <= Scores.MaxIndex; i++)
                                                        {
                                                            if (Tariffs.Length > i)
                                                            {
                                                                scores.Tariffs[i] = Utils.SafeStringToInt(Tariffs[i], -1);
                                                                scores.Recalculate();
                                                            }
                                                        }

                                                        WeakReferenceMessenger.Default.Send<ScoresMessage>(new(listener));
                                                    }

                                                    break;
                                                }
                                            case "Mess":
                                                {
                                                    // Mess forwards the text in field 5 unchanged as a
                                                    // SendItemMessage.
                                                    txt = parts[5];
                                                    WeakReferenceMessenger.Default.Send(new SendItemMessage(txt));
                                                    break;
                                                }
                                        } // switch
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Release lock
                    settings.ProcessingLock.Release();
                }
            }
        }

    }
}
