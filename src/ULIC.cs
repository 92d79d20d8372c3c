namespace ValneRia
{
    /// <summary>
    /// ライセンスの状態 (XLL の応答コード)
    /// </summary>
    internal enum ULIC
    {
        ULIC_CONSISTENCY_OK = 0,
        ULIC_NOT_REGISTERED = 1,
        ULIC_INVALID_KEY = 2,
    }
}
