/*
 * Polls a list of RS485Slave devices over one serial link: each cycle, a slave that reports
 * IsExist gets its PeriodSend, and any other slave is handshaken again.
 */
using System.Collections.Generic;

namespace PelteTor.Common;

public class RS485Master : UARTHexBase
{
    public List<RS485Slave> Clients = [];

    public RS485Master()
    {
        // A reply timeout in SendData then leaves the link marked connected.
        IsAutoReConnect = false;
    }

    ~RS485Master()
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
}
