/*
 * Does the same slave polling as RS485Master over a ClientInterface link. Each cycle, every
 * RS485Slave that reports IsExist gets PeriodSend and the others are handshaken again; HandShake
 * handshakes all of them and returns true.
 */
using System.Collections.Generic;

namespace PelteTor.Common;

public class SocketMaster : ClientInterface
{
    private List<RS485Slave> _clients = [];

    public List<RS485Slave> Clients { get => _clients; set => _clients = value; }

    public SocketMaster()
    {
        IsAutoReConnect = false;
    }

    ~SocketMaster()
    {

    }

    protected override bool HandShake()
    {
        foreach (RS485Slave rs in Clients)
        {
            rs.HandShake();
        }
        return true;
    }

    protected override void InitClient()
    {
    }

    protected override bool PeriodSend()
    {
        foreach (RS485Slave rs in Clients)
        {
            if (rs.IsExist())
            {
                rs.PeriodSend();
            }
            else
            {
                rs.HandShake();
            }
        }
        return true;
    }

    /// <summary>
    /// Removes every occurrence of TerminalStr, not only a trailing one.
    /// </summary>
    public override string ExtractCmd(string strSend)
    {
        return strSend.Replace(TerminalStr, "");
    }

    /// <summary>
    /// Pairs the last sent command with the whole reply.
    /// </summary>
    public override string[] SplitRecv(string strRecv)
    {
        return new string[] { sSendCmd, strRecv };
    }
}
