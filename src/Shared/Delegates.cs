namespace Shared
{
    //User save or load operation finished
    public delegate void UserIOOperationDelegate(BaseUserInfo user, Shared.IO.SaveResult result);
}
