namespace Shared.IO
{
    //Notify result when doing a event like saving or loading and save result can
    //not be met
    public enum SaveResult
    {
        /// <summary>
        /// Ok is the only success value, and every other value is an error.
        /// </summary>
        Ok,

        ErrorNotEnoughSpace,
        ErrorInvalidPermission,
        ErrorSaveTimeout,
        ErrorUnknown,
        ErrorFileDoesNotExist
    }
}
