namespace Quarerio.Public.Exceptions
{
    /// <summary>
    /// Class of a TMy_Exception; ErrorCode is the class times 1000 plus the code.
    /// </summary>
    public enum ExceptionClass
    {
        DATA_BASE
    }
}
