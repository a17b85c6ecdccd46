namespace FAXREST
{
    /// <summary>
    /// The kinds of login the dispatcher's AuthenticateGateway takes.
    /// </summary>
    public enum FERPA_LOGIN_TYPE
    {
        TYPE_MSG_GATEWAY = 2
    }
}
