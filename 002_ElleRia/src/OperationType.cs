namespace ElleRia
{
    /// <summary>
    /// The steps of an update, in the order they run; TypeDesp shows the member's name.
    /// </summary>
    public enum OperationType
    {
        GetServer,
        GetFileList,
        DownloadFile,
        WriteScript
    }
}
