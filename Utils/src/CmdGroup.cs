using CommPort;
using RLog;
using System;
using System.Collections.Generic;
using Utils.Exceptions;

namespace Utils;

/// <summary>
/// a group of commands sent one after another
/// </summary>
public class CmdGroup : CmdBase
{
    enum CmdGrpState
    {
        idle,
        running,
    }

    /// <summary>
    /// commands in groups.
    /// </summary>
    private readonly List<CmdBase> cmds = new();

    /// <summary>
    /// the current command index.
    /// </summary>
    private int cmdindex;

    /// <summary>
    /// the cmd group state.
    /// </summary>
    private CmdGrpState CmdRunState;

    /// <summary>
    /// current command
    /// </summary>
    private CmdBase? crntCmd;

    /// <summary>
    /// cmd group state changed callback
    /// </summary>
    public event StateChangedHandler? CmdGroupStateChanged;

    /// <summary>
    /// Cmd count.
    /// </summary>
    public int Count
    {
        get { return GetCmdsCnt(); }
    }

    /// <summary>
    /// init cmd group
    /// </summary>
    /// <param name="name"></param>
    public CmdGroup(string name = "CmdGroup")
    {
        CmdRetState = TCmdResult.RUNING;
        Name = name;
        crntCmd = default!;
    }

    /// <summary>
    /// add an command to group
    /// </summary>
    /// <param name="cmd"></param>
    public void AddCmd(CmdBase cmd)
    {
        // Works only if the group's port was set first; otherwise the Port setter fills it in
        // later.
        cmd.Port ??= Port;

        cmds.Add(cmd);
    }

    /// <summary>
    /// send next command.
    /// </summary>
    public override void SendCmd()
    {
        if (CmdRunState == CmdGrpState.idle)
        {
            CmdGroupStateChanged?.Invoke($"{Name} ------------------------ started.", TCmdResult.RUNING, this.Count);
            CmdRunState = CmdGrpState.running;
            SendNextCmd();
        }
    }

    /// <summary>
    /// send next cmd if queue still has one.
    /// </summary>
    public void SendNextCmd()
    {
        if (cmdindex < cmds.Count)
        {
            crntCmd = cmds[cmdindex];
            // The index moves past the current command before it is sent, so a nested Parse that
            // calls SendNextCmd picks the next one.
            cmdindex += 1;      //The value to cut in advance is the command one behind the current command
            crntCmd.SendCmd();
            CmdRetState = TCmdResult.RUNING;
        }
        else
        {
            cmdindex = 0;
            CmdRunState = CmdGrpState.idle;
            // After the last command the index and state reset, so the same group can be run again
            // from the start.
            CmdRetState = TCmdResult.SUCCESS;
            CmdGroupStateChanged?.Invoke($"{Name} ------------------------ all completed.", TCmdResult.SUCCESS, Count);
        }
    }

    public override TCmdResult Parse(List<byte> buf)
    {
        Log.Instance().Info($"{Name} | {CmdRunState} | received->");
        Log.Instance().Info(buf);
        if (CmdRunState == CmdGrpState.running)
        {
            if (crntCmd != null)
            {
                try
                {
                    var cmdret = crntCmd!.Parse(buf);
                    if (cmdret == TCmdResult.SUCCESS)
                    {
                        // Negative counts tag per-command events: -3 for one command done, -2 for
                        // one failed, while group events carry the command total.
                        CmdGroupStateChanged?.Invoke($"{Name}: {crntCmd.Name} completed.", TCmdResult.RUNING, -3);
                        crntCmd = null;
                        SendNextCmd();
                    }
                    else if (cmdret == TCmdResult.FAILED)
                    {
                        CmdGroupStateChanged?.Invoke($"{Name}: {crntCmd.Name} failed!", TCmdResult.FAILED, -2);
                        crntCmd = null;
                        // A failure stops the group: it goes back to idle, so data that comes later
                        // sends none of the remaining commands, and a new run starts from the first.
                        cmdindex = 0;
                        CmdRunState = CmdGrpState.idle;
                        CmdRetState = TCmdResult.FAILED;
                    }
                }
                catch (CmdGroupInterruptException)
                {
                    // An interrupt drops every queued command, so the group is empty from then on.
                    cmds.Clear();
                    cmdindex = 0;
                    crntCmd = null;
                    CmdRunState = CmdGrpState.idle;
                    CmdRetState = TCmdResult.FAILED;
                }
            }
            else
            {
                // With no current command, the next incoming data starts the next one.
                SendNextCmd();
            }
        }
        return CmdRetState;
    }

    /// <summary>
    /// get how many commands need to be handled
    /// </summary>
    /// <returns></returns>
    private int GetCmdsCnt()
    {
        var cnt = 0;
        for (int i = 0; i < cmds.Count; i++)
        {
            cnt += 1;
        }
        return cnt;
    }

    /// <summary>
    /// our command through which port we want to send and recv data.for
    /// cmd group, all of his containing commands port must be the same
    /// with the cmdgroup's port.
    /// </summary>
    public override CommPort.CommPort? Port
    {
        get
        {
            return _Port;
        }
        set
        {
            _Port = value;
            foreach (var cmd in cmds)
            {
                // Only commands still without a port take the group's port; one that already has
                // its own port keeps it.
                cmd.Port ??= value;
            }
        }
    }
}
