namespace Daldelor.Communication
{
    /// <summary>
    /// Callback signatures with no arguments, raised on link loss and connection.
    /// </summary>
    public delegate void DisConnectEvent();
    public delegate void ConnectEvent();

}
