namespace Quarerio.Public.TK_16L
{
    // The kernel that loads a KDSM module hands these in; the module base class only keeps them.

    public interface ITK16_L_Kernel_Serial_Ports_Functions
    {
    }

    public interface ITK16_L_KDSM_Server_Protocol_Support
    {
    }

    public interface ITK16_L_KDSM_Server_Protocol_Callback
    {
    }

    public delegate void ServerConnectDisconnect();

    public delegate void ServerDataRequestReceived();
}
