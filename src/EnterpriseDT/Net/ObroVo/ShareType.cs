namespace EnterpriseDT.Net.ObroVo
{
    /// <summary>
    /// How a file on the server is shared. Stored and sent to the server by name.
    /// </summary>
    public enum ShareType
    {
        /// <summary>Stored only; no link.</summary>
        NoShare,
        /// <summary>Shared through a link anyone can open.</summary>
        Share,
        /// <summary>Shared through a link that asks for a password.</summary>
        SharePassword,
        /// <summary>Shared through a link, as older servers report link sharing.</summary>
        ShareLink
    }
}
