/*
 * Numeric codes shared by client and server for message kinds, command ids and event kinds, all
 * sent as plain ints inside IpcMessage.
 */
namespace pelsaTia.Host.Core.Ipc
{
    public enum IpcMsgType : int
    {
        Command = 1,
        CommandResponse = 2,
        Event = 3
    }

    public enum IpcCommand : int
    {
        Noop = 0,
        Start = 1,
        Stop = 2,
        Query = 3,
        SetRequireConfirm = 4
    }

    public enum IpcEvtKind : int
    {
        State = 0,
        Log = 1,
        Error = 2,
        StartText = 3,
        StopText = 4
    }
}
