/*
 * Exposes the ClientInterface connection hooks as events so a caller can drive a link without
 * subclassing. Each handler gets, by reference, a flag that starts as true.
 */
namespace PelteTor.Common;

public class Transmitter : ClientInterface
{
    public delegate void TransmitterFunc(ref bool ret);
    public event TransmitterFunc EventConnectBegin;
    public event TransmitterFunc EventConnectTried;
    public event TransmitterFunc EventInitClient;
    public event TransmitterFunc EventPeriodSend;

    public Transmitter()
    {

    }

    ~Transmitter()
    {

    }

    protected override void ConnectBeginTrying()
    {
        bool ret = true;
        if (EventConnectBegin != null)
        {
            EventConnectBegin(ref ret);
        }
    }

    protected override void ConnectTried()
    {
        bool ret = true;
        if (EventConnectTried != null)
        {
            EventConnectTried(ref ret);
        }
    }

    /// <summary>
    /// Always reports success.
    /// </summary>
    protected override bool HandShake()
    {
        return true;
    }

    protected override void InitClient()
    {
        bool ret = true;
        if (EventInitClient != null)
        {
            EventInitClient(ref ret);
        }
    }

    /// <summary>
    /// PeriodCount runs from 1 to 100 and then wraps to 0. The handler's flag is returned only
    /// here, and with no handler the result is true.
    /// </summary>
    protected override bool PeriodSend()
    {
        bool ret = true;
        PeriodCount++;
        if (PeriodCount > 100)
        {
            PeriodCount = 0;
        }

        if (EventPeriodSend != null)
        {
            EventPeriodSend(ref ret);
        }
        return ret;
    }
}
