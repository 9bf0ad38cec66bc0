namespace EnterpriseDT.Util
{
    /// <summary>
    /// Byte units; each value is the power of 1024 that the unit stands for.
    /// </summary>
    public enum ByteUnits
    {
        B = 0,
        KB = 1,
        MB = 2,
        GB = 3,
        TB = 4
    }
}
