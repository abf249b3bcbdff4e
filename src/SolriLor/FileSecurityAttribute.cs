namespace SolriLor
{
    /// <summary>
    /// Positions of the access requirements in the security attributes of a file; the values are
    /// the ones File and Folder pass to Get/SetSecurityAttribute.
    /// </summary>
    enum FileSecurityAttribute : byte
    {
        Read = 0,
        Update = 1,
        Use = 2,
        Deactivate = 3,
        Activate = 4,
        Delete = 6
    }
}
