namespace Microsoft.Shell
{
    /// <summary>
    /// Window message identifiers handled by <see cref="NativeMethods.MessageHandler"/>
    /// </summary>
    public enum WM
    {
        NULL = 0x0000,
        COPYDATA = 0x004A,
    }
}
