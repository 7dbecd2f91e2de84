namespace PelteTor.Common;

/// <summary>
/// A device on the bus, polled by SocketMaster or RS485Master. The caller hands its devices in
/// through the master's Clients; they talk through the master's SendData.
/// </summary>
public abstract class RS485Slave
{
    public abstract bool HandShake();

    public abstract bool IsExist();

    public abstract bool PeriodSend();
}
