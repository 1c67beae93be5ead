namespace Ixrovo
{
    // State of the remote-support app on the device.
    public enum RemoteState { NotInstalled, Stopped, Running }
}
