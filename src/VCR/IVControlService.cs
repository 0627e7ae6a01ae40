namespace Sellano.vMonitor.VCR
{
    /// <summary>
    /// What the monitor asks of the control server, online or from the local store.
    /// </summary>
    internal interface IVControlService
    {
        SessionInfo Session { get; }
        void Login();
        void Login(string username, string password);
        void Logout();
        bool RefreshLogin();
        ConfigValue[] GetConfig();
        Endpoint[] GetAllEndpointsForCurrentOrg();
        Endpoint[] GetEndpointList();
        void UpdateEndpointInfo(Endpoint endpoint);
        void Log(Activity[] activities);
        void SaveCallEvent(CallEvent callEvent);
    }
}
