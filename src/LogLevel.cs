public enum LogLevel
{
    Verbose, //Just to understand the flow of the execution
    Info,    //Important points of the system: engine starting, settings loaded, etc.
    Warning, //Something weird that my happen at some point but does not affect execution
    Error,   //Something wrong that does not crash the engine but will affect execution
    /// <summary>
    /// Count is not a level and only gives the number of entries.
    /// </summary>
    Count
}
